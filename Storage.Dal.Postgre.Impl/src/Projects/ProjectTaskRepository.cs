/*
 * Stores and queries project tasks in PostgreSQL through Dapper, along with their satellite
 * tables: task types, task-to-task links, performer assignments and per-user read marks. Each
 * public method asks RepositoryBase for a connection, builds SQL text (id lists are often joined
 * straight into IN clauses) and runs one statement or a semicolon-separated batch. Task reads
 * share the Select projection, which left-joins UserReads on :userId, so every query built on it
 * binds that parameter. Filtered reads go through PrepareSelect, which uses GetCondition and
 * FillFilterConditions to turn a GetProjectTaskRequest into WHERE fragments plus
 * DynamicParameters, then adds joins, ordering and paging. The HasChildren and HasLinks flags are
 * recomputed in the same batch as the writes that affect them.
 */
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Storage.Dal.Postgre.Impl.Projects
{
	public sealed class ProjectTaskRepository : RepositoryBase, IProjectTaskRepository
	{
		/// <summary>
		/// Both type projections list the same columns and differ only in DISTINCT; each caller
		/// appends its own WHERE clause.
		/// </summary>
		private const string SelectTypes = $"SELECT \"Id\",\"Name\", \"Color\", \"ImageId\",\"IconId\",\"Icon\", \"ProjectId\",\"Type\",\"PatternId\",\"Order\", \"IsDeleted\" FROM public.\"ProjectTaskTypes\"";
		private const string SelectDistinctTypes = $"SELECT DISTINCT \"Id\",\"Name\", \"Color\", \"ImageId\",\"IconId\",\"Icon\", \"ProjectId\",\"Type\",\"PatternId\",\"Order\", \"IsDeleted\" FROM public.\"ProjectTaskTypes\"";
		/// <summary>
		/// Shared task projection for GetById, GetByIds, GetByKey, GetByKeyInRoot and
		/// PrepareSelect. The LEFT JOIN keeps every task and fills ReadId only when UserReads has a
		/// row of the task entity type for :userId, so every query built on it must bind userId;
		/// callers pass -1 when there is no user. PrepareSelect edits this text by exact substring
		/// replacement of ,entity."Description" and entity."HasChildren", so those fragments must
		/// keep their current spelling.
		/// </summary>
		private readonly string Select =
				$"SELECT entity.\"State\",entity.\"HasChildren\",entity.\"Order\",entity.\"HasAttachments\"," +
				$"entity.\"Id\",entity.\"Key\",entity.\"ProjectId\",entity.\"TypeId\",entity.\"AuthorId\",entity.\"ParentId\",entity.\"PerformerId\"," +
				$"entity.\"PerformerRoleId\",entity.\"Priority\",entity.\"Status\",entity.\"Title\",entity.\"Description\",entity.\"SprintId\"," +
				$"entity.\"Updated\",entity.\"Estimated\",entity.\"TimeLeft\",entity.\"TimeSpent\",entity.\"HasLinks\",entity.\"HasAttributes\",entity.\"Timestamp\"," +
				$"entity.\"StartDate\",entity.\"EndDate\",entity.\"DueDate\",entity.\"ClosedDate\",ur.\"Id\" as ReadId, entity.\"DeleteUserId\",entity.\"RootProjectId\" FROM public.\"ProjectTasks\" entity" +
				$" LEFT JOIN public.\"UserReads\" ur " +
				$" ON ur.\"EntityId\" = entity.\"Id\" " +
				$" AND ur.\"UserId\" = :userId AND ur.\"Type\" = {(int)EntityTypes.ProjectTask}";

		/// <summary>
		/// Statement prefix without a WHERE; callers append the target ids. It sets HasChildren to
		/// whether at least one child exists whose State is not Closed, Error or Error2, so
		/// children in Closed2 or Open2 still count, and stamps Updated with the server's UTC time.
		/// </summary>
		private readonly string _updateChildren = $"UPDATE public.\"ProjectTasks\" SET \"HasChildren\"=" +
			$"EXISTS(SELECT pt.\"Id\" FROM public.\"ProjectTasks\" pt where pt.\"ParentId\"=public.\"ProjectTasks\".\"Id\" AND pt.\"State\" NOT IN({ProjectState.Closed.GetHashCode()}," +
				$"{ProjectState.Error.GetHashCode()},{ProjectState.Error2.GetHashCode()})), " +
			$"\"Updated\"=timezone('utc', now())";
		/// <summary>
		/// Binds the base repository to the storage server connection named in ConstsRepositories;
		/// the query methods below each open their own connection from it and dispose it on return.
		/// </summary>
		public ProjectTaskRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{ }
		/// <summary>
		/// Inserts when Id is 0 and writes the generated Id back into the same instance; otherwise
		/// it updates the row with that Id. The argument object is returned in both cases, so
		/// callers can keep using their own reference.
		/// </summary>
		public ProjectTask Save(ProjectTask item)
		{
			ArgumentNullException.ThrowIfNull(item);

			var parameters = new
			{
				item.Id
			,
				item.TypeId
			,
				item.AuthorId
			,
				item.ParentId
			,
				item.PerformerId
			,
				item.PerformerRoleId
			,
				item.Priority
			,
				item.Key
			,
				item.Status
			,
				state = (int)item.State
			,
				item.Title
			,
				item.Description
			,
				item.SprintId
			,
				item.ProjectId
			,
				item.Timestamp
			,
				item.Updated
			,
				item.Estimated
			,
				item.TimeLeft
			,
				item.TimeSpent
			,
				item.HasLinks
			,
				item.HasAttributes
			,
				item.HasChildren
			,
				item.HasAttachments
			,
				item.StartDate
			,
				item.EndDate
			,
				item.Order
			,
				item.DueDate
			,
				item.ClosedDate
			,
				item.RootProjectId
			};
			using var conn = GetConnection();
			// On insert, Timestamp comes from the server clock, while Updated, Order, State and
			// the Has* flags are taken from the item as given.
			if (item.Id == 0)
			{
				item.Id = conn.ExecuteScalar<long>($"INSERT INTO public.\"ProjectTasks\"(\"HasChildren\",\"Timestamp\",\"State\",\"Order\",\"Key\",\"ProjectId\",\"TypeId\",\"AuthorId\",\"ParentId\",\"PerformerId\",\"PerformerRoleId\",\"Priority\",\"Status\",\"Title\",\"Description\",\"SprintId\",\"Updated\",\"Estimated\",\"TimeLeft\",\"TimeSpent\",\"HasAttachments\",\"HasLinks\",\"HasAttributes\",\"StartDate\",\"EndDate\",\"DueDate\",\"ClosedDate\",\"RootProjectId\") SELECT :HasChildren, " +
						$"timezone('utc', now())," +
						$":State," +
						$":Order," +
						$":Key," +
						$":ProjectId, " +
						$":TypeId," +
						$":AuthorId," +
						$":ParentId," +
						$":PerformerId," +
						$":PerformerRoleId, " +
						$":Priority," +
						$":Status," +
						$":Title," +
						$":Description," +
						$":SprintId," +
						$":Updated," +
						$":Estimated," +
						$":TimeLeft," +
						$":TimeSpent," +
						$":HasAttachments," +
						$":HasLinks," +
						$":HasAttributes," +
						$":StartDate," +
						$":EndDate," +
						$":DueDate," +
						$":ClosedDate, " +
						$":RootProjectId" +
						$" RETURNING \"Id\";", parameters);
			}
			else
			{
				// This UPDATE leaves State, Order, AuthorId, Timestamp, HasChildren, HasLinks and
				// HasAttributes untouched; those columns are changed by the dedicated methods
				// below, such as UpdateState, UpdateOrder and UpdateHasLink. Updated is reset to
				// the server's UTC time and item.Updated is ignored.
				conn.Execute("UPDATE public.\"ProjectTasks\" SET " +
					$"\"Key\"=:Key," +
					$"\"ProjectId\"=:ProjectId," +
					$"\"TypeId\" = :TypeId," +
					$"\"Description\" = :Description," +
					$"\"ParentId\" = :ParentId," +
					$"\"PerformerRoleId\"=:PerformerRoleId," +
					$"\"PerformerId\" =:PerformerId," +
					$"\"Status\"=:Status," +
					$"\"Priority\"=:Priority," +
					$"\"Title\"=:Title," +
					$"\"SprintId\"=:SprintId," +
					$"\"Updated\"= timezone('utc', now())," +
					$"\"Estimated\"=:Estimated," +
					$"\"TimeLeft\"=:TimeLeft," +
					$"\"TimeSpent\"=:TimeSpent," +
					$"\"HasAttachments\"=:HasAttachments," +
					$"\"StartDate\"=:StartDate," +
					$"\"EndDate\"=:EndDate," +
					$"\"DueDate\"=:DueDate," +
					$"\"ClosedDate\"=:ClosedDate, " +
					$"\"RootProjectId\" = :RootProjectId" +
					$"   WHERE \"Id\"=:Id", parameters);
			}
			return item;
		}

		/// <summary>
		/// Applies projectState to the given tasks and a derived state to their direct children in
		/// one batch. defaultState chooses the child state: Closed, and any value not named in the
		/// switch, give Closed2; Open or Open2 give Open2; Error gives Error2. For example, closing
		/// task 10 sets it to Closed and moves its children that are not already Closed or Error to
		/// Closed2. Both get userId as DeleteUserId, and HasChildren is then recomputed on task
		/// 10's parent.
		/// </summary>
		public void UpdateState(ICollection<long> ids, ProjectState projectState, long? userId)
		{
			// An empty id list returns at once, because an empty IN () list is not valid
			// PostgreSQL.
			if (!ids.FastAny())
			{
				return;
			}
			var idsStr = string.Join(",", ids);
			var idsQuery = $"UPDATE public.\"ProjectTasks\" SET \"State\"=:state, \"Updated\"=now(),\"DeleteUserId\"=:userId WHERE \"Id\" IN ({idsStr});" +
				$"UPDATE public.\"ProjectTasks\" SET \"State\"=:state2, \"Updated\"=now(),\"DeleteUserId\"=:userId  WHERE \"ParentId\" IN ({idsStr}) and \"State\" NOT IN({ProjectState.Closed.GetHashCode()},{ProjectState.Error.GetHashCode()});";

			// Selects the parents of the changed tasks. Because the HasChildren recomputation is
			// appended after the state updates, it sees the new states, so a parent whose last
			// counted child was just closed flips to false.
			var updateChildrenQuery = $"SELECT pt1.\"ParentId\" FROM public.\"ProjectTasks\" pt1 WHERE pt1.\"Id\" IN ({idsStr}) AND pt1.\"ParentId\" IS NOT NULL";
			var updateHasChildrenQuery = $"{_updateChildren} WHERE \"Id\" IN({updateChildrenQuery});";

			// Closed2 is the child state for Closed, Deleted and any state the switch does not
			// list.
			var defaultState = ProjectState.Closed2;
			switch (projectState)
			{
				case ProjectState.Closed:
					idsQuery += updateHasChildrenQuery;
					break;
				case ProjectState.Open:
				case ProjectState.Open2:
					defaultState = ProjectState.Open2;
					idsQuery += updateHasChildrenQuery;
					break;
				case ProjectState.Error:
					defaultState = ProjectState.Error2;
					idsQuery += updateHasChildrenQuery;
					break;
				case ProjectState.Default:
					// удаляем из закрытых, обновляем также подзадачи, если они есть
					var changeStates = new List<int> { ProjectState.Closed2.GetHashCode(), ProjectState.Open2.GetHashCode(), ProjectState.Error.GetHashCode(), ProjectState.Error2.GetHashCode() };
					var changeStatesStr = string.Join(",", changeStates);
					// The Default case replaces the whole batch. The tasks go back to Default, and
					// only children parked in Closed2, Open2, Error or Error2 are restored with
					// DeleteUserId cleared. Children that are plainly Closed keep their state.
					idsQuery = $"UPDATE public.\"ProjectTasks\" SET \"State\"=:state, \"Updated\"=now()  WHERE \"Id\" IN ({idsStr});" +
						$"UPDATE public.\"ProjectTasks\" SET \"State\"=:state, \"Updated\"=now(), \"DeleteUserId\" = NULL  WHERE \"ParentId\" IN ({idsStr}) AND \"State\" IN({changeStatesStr});{updateHasChildrenQuery}";
					break;
				// Deleted runs the base batch without the HasChildren step, so the children move
				// to Closed2 with DeleteUserId set to userId.
				case ProjectState.Deleted:
					break;
			}

			// state carries the requested state for the listed tasks and state2 carries the
			// derived child state; the Default batch references only state.
			var parameters = new
			{
				state = (int)projectState,
				state2 = (int)defaultState,
				userId = userId
			};
			using var conn = GetConnection();
			conn.Execute(idsQuery, parameters);
		}
		/// <summary>
		/// Moves every task whose TypeId is in oldTypeIds to newTypeId and reports each moved task
		/// together with the type it had. The joined subquery old reads the rows as they were
		/// before the SET, and that is how RETURNING can expose the previous TypeId. With an empty
		/// input the method returns an empty list without running a query.
		/// </summary>
		public List<(long oldStatusId, long newStatusId)> UpdateType(ICollection<long> oldTypeIds, long newTypeId)
		{
			if (!oldTypeIds.FastAny())
			{
				return new List<(long id, long oldTypeId)>();
			}

			var query = @"
				UPDATE public.""ProjectTasks"" t
				SET ""TypeId"" = :newTypeId,
					""Updated"" = timezone('utc', now())
				FROM (SELECT ""Id"", ""TypeId"" FROM public.""ProjectTasks"" WHERE ""TypeId"" = ANY(:OldTypeIds)) old
				WHERE t.""Id"" = old.""Id""
				RETURNING t.""Id"", old.""TypeId"" AS ""OldTypeId"";";
			var parameters = new { newTypeId, OldTypeIds = oldTypeIds };
			using var conn = GetConnection();
			return conn.Query<(long id, long oldTypeId)>(query, parameters).ToList();
		}
		/// <summary>
		/// Rewrites the status of every task in oldStatusId across all projects, with no project or
		/// sprint scope. A null newStatusId stores NULL.
		/// </summary>
		public List<long> UpdateStatus(long oldStatusId, long? newStatusId)
		{
			var parameters = new { oldStatusId, newStatusId };
			var query = @"
                UPDATE public.""ProjectTasks"" 
				SET ""Status""=:newStatusId, ""Updated""=timezone('utc', now())
				WHERE ""Status""=:oldStatusId
				RETURNING ""Id"";";
			// возвращаем идентификаторы айтемов для обновления
			using var conn = GetConnection();
			return conn.Query<long>(query, parameters).ToList();
		}
		/// <summary>
		/// Builds the WHERE clause from whichever of oldStatusId, projectId and sprintId are
		/// non-null, joined with AND. For example, oldStatusId 4 and sprintId 9 with projectId null
		/// update only the sprint 9 tasks that are currently in status 4. A null oldStatusId moves
		/// every task in the scope whatever its status.
		/// </summary>
		public List<long> UpdateStatus(long? oldStatusId, long newStatusId, long? projectId, long? sprintId)
		{
			var condition = new List<string>();
			if (oldStatusId != null)
			{
				condition.Add("\"Status\"=:oldStatusId");
			}
			if (projectId != null)
			{
				condition.Add("\"ProjectId\"=:projectId");
			}
			if (sprintId != null)
			{
				condition.Add("\"SprintId\"=:sprintId");
			}
			if (!condition.FastAny())
			{
				// Требуем хотя бы один признак поиска, иначе была риск `UPDATE ... WHERE` без условия (обновило бы все задачи в БД).
				throw new ArgumentException("UpdateStatus: требуется хотя бы один фильтр (oldStatusId/projectId/sprintId).");
			}
			var parameters = new { oldStatusId, newStatusId, projectId = projectId, sprintId };

			// SqlHelper.GetWhere turns the collected fragments into the WHERE clause placed
			// between SET and RETURNING.
			var query = $@"
                UPDATE public.""ProjectTasks"" SET ""Status""=:newStatusId, ""Updated""=timezone('utc', now()) {
					SqlHelper.GetWhere(condition, " AND ")
				} RETURNING ""Id"";";

			using var conn = GetConnection();
			return conn.Query<long>(query, parameters).ToList();
		}

		/// <summary>
		/// Replaces or removes user oldUserId as a performer on tasks of the given projects. The
		/// ProjectTasks statement runs first and sets PerformerId to newUserId, which is NULL when
		/// no replacement is given. The ProjectTaskUserPerformer statement that follows either
		/// rewrites UserId or, with no replacement, deletes the assignment rows.
		/// </summary>
		public void ResetUser(ICollection<long> projectIds, long oldUserId, long? newUserId = default)
		{
			if (!projectIds.FastAny())
			{
				return;
			}
			var query = $@" 
			UPDATE public.""ProjectTaskUserPerformer"" SET ""UserId""=:newUserId WHERE ""UserId""=:oldUserId AND ""ProjectId"" IN ({string.Join(",", projectIds)});";
			if (newUserId == null)
			{
				query = $@"
				    DELETE FROM public.""ProjectTaskUserPerformer"" WHERE ""UserId""=:oldUserId AND ""ProjectId"" IN ({string.Join(",", projectIds)});";
			}
			// Prepends the ProjectTasks update, so that both statements go out in one Execute
			// call.
			query = $@"
				UPDATE public.""ProjectTasks"" SET ""PerformerId""=:newUserId WHERE ""PerformerId""=:oldUserId AND ""ProjectId"" IN ({string.Join(",", projectIds)});" +
					query;
			var parameters = new { oldUserId, newUserId };

			using var conn = GetConnection();
			conn.Execute(query, parameters);
		}

		/// <summary>
		/// Replaces any of roleIds as the performer role on tasks of the given projects with newId,
		/// or clears it when newId is null. Nothing runs if either collection is empty, because an
		/// empty IN list would not parse.
		/// </summary>
		public void ResetRole(ICollection<long> projectIds, ICollection<long> roleIds, long? newId = default)
		{
			if (!projectIds.FastAny())
			{
				return;
			}
			if (!roleIds.FastAny())
			{
				return;
			}
			var query = $@" 
			UPDATE public.""ProjectTasks"" SET ""PerformerRoleId""=:newId 
			WHERE ""PerformerRoleId"" IN ({string.Join(",", roleIds)})
			AND ""ProjectId"" IN ({string.Join(",", projectIds)});";
			var parameters = new { newId };
			using var conn = GetConnection();
			conn.Execute(query, parameters);
		}

		/// <summary>Батч задач, в чей Description входит streamUrl backend-а.</summary>
		public List<ProjectTask> GetBatchWithFileStreamLinks(long lastId, int batchSize)
		{
			// Keyset paging: pass 0 on the first call, then the largest Id of the previous batch.
			// ORDER BY Id together with Id > lastId makes each call continue where the last one
			// ended; for example, with batchSize 100 a batch ending at Id 870 is followed by a
			// call with lastId 870. Only Id, ProjectId, Description and HasAttachments are
			// selected, so the other ProjectTask members keep their defaults.
			var parameters = new { LastId = lastId, BatchSize = batchSize };
			const string query = @"SELECT ""Id"", ""ProjectId"", ""Description"", ""HasAttachments""
FROM public.""ProjectTasks""
WHERE ""Id"" > :LastId
  AND ""Description"" IS NOT NULL
  AND ""Description"" LIKE '%/api/v1/files/stream?id=%'
ORDER BY ""Id""
LIMIT :BatchSize;";
			using var conn = GetConnection();
			return conn.Query<ProjectTask>(query, parameters, buffered: true).ToList();
		}

		/// <summary>
		/// Точечный UPDATE Description задачи.
		/// Optimistic concurrency: в WHERE сравниваем OldDescription, чтобы не затереть правку пользователя,
		/// случившуюся между чтением и UPDATE-ом. Возвращает affected rows: 1 - обновлено, 0 - conflict.
		/// </summary>
		public int UpdateDescription(long taskId, string newDescription, bool hasAttachments, string oldDescription)
		{
			// With a null oldDescription, the comparison Description = NULL is never true in SQL,
			// so the call returns 0 even for a task whose Description is NULL. On a conflict,
			// neither Description nor HasAttachments changes.
			var parameters = new { Id = taskId, NewDescription = newDescription, HasAttachments = hasAttachments, OldDescription = oldDescription };
			const string query = @"UPDATE public.""ProjectTasks""
SET ""Description"" = :NewDescription,
    ""HasAttachments"" = :HasAttachments,
    ""Updated"" = timezone('utc'::text, now())
WHERE ""Id"" = :Id AND ""Description"" = :OldDescription;";
			using var conn = GetConnection();
			return conn.Execute(query, parameters);
		}

		/// <summary>Bump <c>ProjectTasks.Updated</c>, чтобы синк подцепил задачу как изменённую.</summary>
		public void Touch(ICollection<long> ids)
		{
			// An empty collection returns without a query; duplicate ids are removed before the
			// array is bound.
			if (!ids.FastAny())
			{
				return;
			}
			using var conn = GetConnection();
			conn.Execute(@"UPDATE public.""ProjectTasks"" SET ""Updated"" = timezone('utc', now()) WHERE ""Id"" = ANY(:ids);",
				new { ids = ids.Distinct().ToArray() });
		}

		/// <summary>
		/// Writes the flag exactly as given, without looking at attachment rows, and bumps Updated.
		/// </summary>
		public void UpdateHasAttachment(long id, bool has)
		{
			var parameters = new { Id = id, HasAttachments = has };
			var query = $@"
				UPDATE public.""ProjectTasks"" SET ""HasAttachments""=:HasAttachments, ""Updated""=timezone('utc', now()) WHERE ""Id""=:Id";

			using var conn = GetConnection();
			conn.Execute(query, parameters);
		}

		/// <summary>
		/// Recomputes HasChildren on the listed tasks themselves, whereas UpdateState targets the
		/// parents of the changed tasks. For example, task 7 with one Closed child and one Closed2
		/// child ends up true, because only Closed, Error and Error2 children are ignored.
		/// </summary>
		public void UpdateHasChildren(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}
			var idsStr = string.Join(",", ids);
			var query = $"{_updateChildren} WHERE \"Id\" IN({idsStr})";

			var parameters = new
			{
			};
			using var conn = GetConnection();
			conn.Execute(query, parameters);
		}
		/// <summary>
		/// Overrides HasLinks with the value given. SaveLink, DeleteLink and DeleteLinkByTaskIds
		/// instead derive the flag from the link rows that remain.
		/// </summary>
		public void UpdateHasLink(long id, bool has)
		{
			var parameters = new { Id = id, HasLinks = has };
			var query = $@"
				UPDATE public.""ProjectTasks""
				SET ""HasLinks""=:HasLinks, ""Updated""=timezone('utc', now()) WHERE ""Id""=:Id";

			using var conn = GetConnection();
			conn.Execute(query, parameters);
		}

		/// <summary>
		/// Moves every task of sprintId into projectId, together with the ProjectId copies kept in
		/// ProjectTaskActivities and in ProjectTaskLinks where the task is at either end. All four
		/// statements find tasks by SprintId, which none of them changes, so the order of the batch
		/// does not alter which rows match. Only the tasks get a new Updated stamp.
		/// </summary>
		public void UpdateProject(long sprintId, long projectId)
		{
			var parameters = new { sprintId = sprintId, projectId = projectId };
			var query = @"
			UPDATE public.""ProjectTaskActivities"" SET ""ProjectId""=:projectId WHERE ""TaskId"" IN (SELECT ""Id"" FROM public.""ProjectTasks"" WHERE ""SprintId""=:sprintId);
		UPDATE public.""ProjectTaskLinks"" SET ""ProjectId""=:projectId WHERE ""FromId"" IN (SELECT ""Id"" FROM public.""ProjectTasks"" WHERE ""SprintId""=:sprintId);
		UPDATE public.""ProjectTaskLinks"" SET ""ProjectId""=:projectId WHERE ""ToId"" IN (SELECT ""Id"" FROM public.""ProjectTasks"" WHERE ""SprintId""=:sprintId);
		UPDATE public.""ProjectTasks"" SET ""ProjectId""=:projectId, ""Updated""=timezone('utc', now())  WHERE ""SprintId""=:sprintId;";

			using var conn = GetConnection();
			conn.Execute(query, parameters);
		}

		/// <summary>
		/// Like UpdateHasLink, writes the flag as given and bumps Updated.
		/// </summary>
		public void UpdateHasAttribute(long id, bool has)
		{
			var parameters = new { Id = id, HasAttributes = has };
			var query = $@"
				UPDATE public.""ProjectTasks""
				SET ""HasAttributes""=:HasAttributes, ""Updated""=timezone('utc', now()) WHERE ""Id""=:Id";

			using var conn = GetConnection();
			conn.Execute(query, parameters);
		}
		/// <summary>
		/// Shares PrepareSelect with GetByRequest. The returned DynamicParameters already hold
		/// userId and every filter value that the generated SQL references.
		/// </summary>
		public async Task<IEnumerable<ProjectTask>> GetAsync(GetProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			var select = PrepareSelect(request, out string query);
			using var connection = await GetConnectionAsync().ConfigureAwait(false);
			return await connection.QueryAsync<ProjectTask>(query, select).ConfigureAwait(false);
		}

		/// <summary>
		/// Dapper's Query buffers by default, so the rows are read before the connection is
		/// disposed when the method returns.
		/// </summary>
		public IEnumerable<ProjectTask> GetByRequest(GetProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			var select = PrepareSelect(request, out string query);
			using var conn = GetConnection();
			return conn.Query<ProjectTask>(query, select);
		}

		/// <summary>
		/// Returns the parameters built by GetCondition and hands back the full SQL through the out
		/// parameter. It assembles, in order: the WHERE text; an optional join for performer or tag
		/// ordering; ORDER BY fields for group, then subgroup, then sort, followed by ProjectId,
		/// Order and Id as a stable tail; the column edits; and finally LIMIT and OFFSET.
		/// </summary>
		private DynamicParameters PrepareSelect(GetProjectTaskRequest request, out string query)
		{
			var condition = SqlHelper.GetWhere(GetCondition(request, out var select), " AND ");
			var join = string.Empty;

			var orderByFields = new List<string>();

			// Joining performers yields one row per performer. A task with two performers
			// therefore appears twice when grouped or sorted by performer, and a task with none
			// appears once with a NULL UserId.
			const string PerformerTaskUserJoin =
				"left join public.\"ProjectTaskUserPerformer\" ptup on ptup.\"TaskId\" = entity.\"Id\"";

			// GroupBy accepts type, priority, status and performer; any other value leaves
			// groupFieldName empty and adds no ordering.
			if (!string.IsNullOrEmpty(request.GroupBy))
			{
				var groupFieldName = string.Empty;

				switch (request.GroupBy)
				{
					case "type":
						groupFieldName = "entity.\"TypeId\"";
						break;
					case "priority":
						groupFieldName = "entity.\"Priority\"";
						break;
					case "status":
						groupFieldName = "entity.\"Status\"";
						break;
					case "performer":
						groupFieldName = "ptup.\"UserId\"";
						// A later group, subgroup or performer sort choice replaces an earlier
						// join. The tag sort join is added alongside it.
						join = PerformerTaskUserJoin;
						break;
				}

				if (!string.IsNullOrEmpty(groupFieldName))
				{
					// Direction comes from GroupOrderField. For example, GroupBy status with DESC
					// adds entity."Status" DESC as the first ordering key.
					orderByFields.Add($"{groupFieldName} {GetSortDirection(request.GroupOrderField.ToString())}");
				}
			}

			if (!string.IsNullOrEmpty(request.SubGroupBy))
			{
				var groupFieldName = string.Empty;

				switch (request.SubGroupBy)
				{
					case "type":
						groupFieldName = "entity.\"TypeId\"";
						break;
					case "priority":
						groupFieldName = "entity.\"Priority\"";
						break;
					case "status":
						groupFieldName = "entity.\"Status\"";
						break;
					case "performer":
						groupFieldName = "ptup.\"UserId\"";
						join = PerformerTaskUserJoin;
						break;
				}

				if (!string.IsNullOrEmpty(groupFieldName))
				{
					// The subgroup key is placed after the group key, so rows are sorted by group
					// first and by subgroup within each group.
					orderByFields.Add($"{groupFieldName} {GetSortDirection(request.SubGroupField.ToString())}");
				}
			}

			// SortBy accepts type, priority, tag and performer; any other value, status included,
			// adds nothing to ORDER BY.
			if (!string.IsNullOrEmpty(request.SortBy))
			{
				var sortFieldName = string.Empty;

				switch (request.SortBy)
				{
					case "type":
						sortFieldName = "entity.\"TypeId\"";
						break;
					case "priority":
						sortFieldName = "entity.\"Priority\"";
						break;
					case "tag":
						sortFieldName = "ptl.\"LabelId\"";
						// The tag join is appended to whatever join is already set, so it can sit
						// beside the performer join. Each label link on a task yields its own row.
						join = $"{join} left join public.\"ProjectTaskLabelLinks\" ptl on ptl.\"EntityId\" = entity.\"Id\" and ptl.\"EntityType\" = {(int)EntityTypes.ProjectTask}";
						break;
					case "performer":
						sortFieldName = "ptup.\"UserId\"";
						join = PerformerTaskUserJoin;
						break;
				}

				if (!string.IsNullOrEmpty(sortFieldName))
				{
					orderByFields.Add($"{sortFieldName} {GetSortDirection(request.SortOrderField.ToString())}");
				}
			}
			//добавляем основную сортировку
			orderByFields.Add(@"entity.""ProjectId"", entity.""Order"" ,  entity.""Id""  ");


			var selectString = Select;

			if (!request.IncludeDescription)
			{
				// Replace returns a new string, so the shared Select text is never altered between
				// calls.
				selectString = selectString.Replace(",entity.\"Description\"", "");
			}
			// Swaps the stored HasChildren column for a live EXISTS over children that pass the
			// same filters. Every entity. reference in the WHERE text, including those inside
			// filter subqueries, is rewritten to the child alias c. For example, if the only
			// filter is entity."State" =:State, the column becomes EXISTS (SELECT 1 FROM
			// ProjectTasks c WHERE c."State" =:State AND c."ParentId" = entity."Id") AS
			// "HasChildren".
			if (request.IncludeHasChildrenExecute == true)
			{
				const string existsQuery = @" EXISTS (SELECT 1 FROM public.""ProjectTasks"" c  ";
				var childCondition = string.IsNullOrWhiteSpace(condition) ? " WHERE TRUE" : condition.Replace("entity.", "c.");
				var replaceVal = existsQuery + childCondition + " AND c.\"ParentId\" = entity.\"Id\") AS \"HasChildren\" ";
				selectString = selectString.Replace("entity.\"HasChildren\"", replaceVal);
			}
			// Only positive values are emitted; null or 0 leaves that clause out. For example,
			// Size 50 and Offset 100 give LIMIT(50) OFFSET 100.
			var size = request.Size is > 0 ? $" LIMIT({request.Size}) " : string.Empty;
			var offset = request.Offset is > 0 ? $" OFFSET {request.Offset} " : string.Empty;
			query = $@"{selectString} {join} {condition} {SqlHelper.GetOrder(orderByFields)} {size} {offset}";
			return select;
		}

		/// <summary>
		/// Returns DESC only when the trimmed input equals DESC in any letter case. Null and every
		/// other value yield an empty string, which leaves PostgreSQL's default ascending order.
		/// </summary>
		private static string GetSortDirection(string direction)
		{
			var value = direction?.Trim();
			if (string.Equals(value, "EVBERA", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}
			if (string.Equals(value, "DESC", StringComparison.OrdinalIgnoreCase))
			{
				return "DESC";
			}
			return string.Empty;
		}
		/// <summary>
		/// Counts the tasks that match the request, per SprintId. TotalCount counts every matching
		/// task. PerformerCount counts only those where :userId is a performer, because entity2 is
		/// non-null only then. ReadCount counts read marks joined through entity2, so it covers
		/// only tasks the user performs. For example, 10 matching tasks in sprint 3, of which the
		/// user performs 4 and has read 2, give 10, 4 and 2. Tasks without a sprint form one group
		/// with a NULL Id.
		/// </summary>
		public List<ProjectCounters> GetCounters(GetProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			var condition = SqlHelper.GetWhere(GetCondition(request, out var p), " AND ");
			var query = "SELECT entity.\"SprintId\" as Id, Count(*) as TotalCount, Count(ur.\"Id\") as ReadCount, Count(entity2.\"Id\") as PerformerCount " +
						" FROM public.\"ProjectTasks\" entity " +
						" LEFT JOIN public.\"ProjectTasks\" entity2 " +
						" ON entity2.\"Id\" = entity.\"Id\" " +
						" AND EXISTS (SELECT ptup.\"TaskId\" FROM public.\"ProjectTaskUserPerformer\" ptup WHERE " +
							" ptup.\"TaskId\"= entity2.\"Id\" AND ptup.\"UserId\"= :userId LIMIT 1) " +
						$" LEFT JOIN public.\"UserReads\" ur " +
						$" ON ur.\"EntityId\" = entity2.\"Id\" AND ur.\"Type\" = {(int)EntityTypes.ProjectTask} AND ur.\"UserId\" = :userId" +
						" " +
						condition +
						" GROUP BY entity.\"SprintId\"";

			using var conn = GetConnection();
			return conn.Query<ProjectCounters>(query, p).ToList();
		}

		/// <summary>
		/// Translates each populated request field into a WHERE fragment, and binds into p any
		/// value that is not inlined. All fragments are later joined with AND by the callers.
		/// </summary>
		private static List<string> GetCondition(GetProjectTaskRequest request, out DynamicParameters p)
		{
			var condition = new List<string>();
			p = new DynamicParameters();

			if (request.Ids.FastAny())
			{
				condition.Add($"entity.\"Id\" IN ({string.Join(",", request.Ids)})");
			}

			if (request.ProjectIds.FastAny())
			{
				// A project id matches both the tasks placed directly in that project and the
				// tasks whose root project it is.
				condition.Add($"(entity.\"ProjectId\" IN ({string.Join(",", request.ProjectIds)}) OR entity.\"RootProjectId\" IN ({string.Join(",", request.ProjectIds)}))");
			}

			if (request.SprintIds.FastAny())
			{
				condition.Add($"entity.\"SprintId\" IN ({string.Join(",", request.SprintIds)})");
			}

			// An explicit ParentId takes precedence over the Subtasks exclusion; with neither set,
			// tasks of every level are returned.
			if (request.ParentId != null)
			{
				condition.Add($"entity.\"ParentId\"=:parentId");
				p.Add(":parentId", request.ParentId);
			}
			else if (request.Exclude.HasFlag(ItemsExcludeFilter.Subtasks))
			{
				condition.Add($"entity.\"ParentId\" IS NULL");
			}

			if (request.AuthorIds.FastAny())
			{
				condition.Add($"entity.\"AuthorId\" IN ({string.Join(",", request.AuthorIds)})");
			}

			if (request.TypeIds.FastAny())
			{
				condition.Add($"entity.\"TypeId\" IN ({string.Join(",", request.TypeIds)})");
			}

			if (request.Priorities.FastAny())
			{
				condition.Add($"entity.\"Priority\" IN ({string.Join(",", request.Priorities)})");
			}

			if (request.Statuses.FastAny())
			{
				condition.Add($"entity.\"Status\" IN ({string.Join(",", request.Statuses.Select(x => x))})");
			}

			// With no States given and NotCheckState false, only tasks in Default state are
			// returned; NotCheckState true drops the state filter entirely.
			if (request.States.FastAny())
			{
				condition.Add($"entity.\"State\" IN({string.Join(",", request.States.Select(x => (int)x))})");
			}
			else if (!request.NotCheckState)//иначе не выборки по всем статусам кроме Удаленных/закрытых
			{
				p.Add(":State", ProjectState.Default);
				condition.Add($"entity.\"State\" =:State");
			}

			// All four date filters are lower bounds. Each keeps rows whose column is on or after
			// the given value, and rows where that column is NULL drop out.
			if (request.StartDate != null)
			{
				p.Add(":StartDate", request.StartDate);
				condition.Add($"entity.\"StartDate\">=:StartDate");
			}
			if (request.EndDate != null)
			{
				p.Add(":EndDate", request.EndDate);
				condition.Add($"entity.\"EndDate\">=:EndDate");
			}
			if (request.DueDate != null)
			{
				p.Add(":DueDate", request.DueDate);
				condition.Add($"entity.\"DueDate\">=:DueDate");
			}

			if (request.Updated != null)
			{
				p.Add(":Updated", request.Updated);
				condition.Add($"entity.\"Updated\">=:Updated");
			}

			FillFilterConditions(request, condition, p);

			// Without MatchAllLabels, a task with any one of the labels matches. With it,
			// duplicates are removed first so that the HAVING count lines up; for example, [3, 3,
			// 7] becomes [3, 7] with LabelCount 2, and only tasks linked to both 3 and 7 pass.
			if (request.LabelIds.FastAny())
			{
				const string query = @"SELECT ptll.""EntityId"" FROM public.""ProjectTaskLabelLinks"" ptll WHERE ptll.""EntityType"" = :TaskEntityType AND ptll.""LabelId"" IN (SELECT unnest(:LabelIds))";
				p.Add(":TaskEntityType", EntityTypes.ProjectTask);
				var labelIds = request.LabelIds.Distinct().ToList();
				p.Add(":LabelIds", labelIds);
				var labelQuery = query;
				if (request.MatchAllLabels) {
					p.Add(":LabelCount", labelIds.Count);
					labelQuery += " GROUP BY ptll.\"EntityId\" HAVING COUNT(DISTINCT ptll.\"LabelId\") = :LabelCount";
				}
				condition.Add($"entity.\"Id\" IN ({labelQuery})");
			}

			// With NotAssigned set as well, the two tests are ORed. A task passes if one of
			// PerformerIds is its performer, or if it has neither performer rows nor a
			// PerformerRoleId.
			if (request.PerformerIds.FastAny())
			{
				var performerAssignmentFilter = string.Empty;

				if (request.NotAssigned)
				{
					performerAssignmentFilter = "(NOT exists (SELECT 1 FROM public.\"ProjectTaskUserPerformer\" ptup WHERE ptup.\"TaskId\" = entity.\"Id\") AND entity.\"PerformerRoleId\" IS NULL)  OR ";
				}

				condition.Add($"({performerAssignmentFilter}entity.\"Id\" IN (SELECT ptup.\"TaskId\" FROM public.\"ProjectTaskUserPerformer\" ptup WHERE ptup.\"UserId\" IN(SELECT unnest(:PerformerIds))))");
				p.Add(":PerformerIds", request.PerformerIds);
			}
			else if (request.NotAssigned)
			{
				condition.Add($"NOT exists (SELECT 1 FROM public.\"ProjectTaskUserPerformer\" ptup WHERE ptup.\"TaskId\" = entity.\"Id\") AND entity.\"PerformerRoleId\" IS NULL");
			}

			if (!string.IsNullOrWhiteSpace(request.Like))
			{
				p.Add(":like", $"%{request.Like}%");
				condition.Add($"(entity.\"Title\" ILIKE :like OR entity.\"Description\" ILIKE :like OR entity.\"Key\" ILIKE :like)");
			}

			//данные про пользователя прав
			if (request.User != null)
			{
				// userId is bound in every case, because the Select join and GetCounters refer to
				// :userId; -1 is used when the request carries no user.
				p.Add(":userId", request.User.Id);
			}
			else
			{
				p.Add(":userId", -1);
			}

			// Tags works like LabelIds without the match-all option, so one matching tag is
			// enough; if both are given, both conditions must hold.
			if (request.Tags.FastAny())
			{
				condition.Add($"entity.\"Id\" IN (select ptll.\"EntityId\" from public.\"ProjectTaskLabelLinks\" ptll where ptll.\"EntityType\" = {(int)EntityTypes.ProjectTask} and ptll.\"LabelId\" in (SELECT unnest(:Tags)))");
				p.Add(":Tags", request.Tags);
			}

			// Only an explicit false applies, and null keeps these tasks. Tasks whose Status
			// points to an undeleted ProjectStatuses row of Type 5 are excluded.
			if (request.IncludeClosed == false)
			{
				condition.Add(@"NOT EXISTS (SELECT 1 FROM public.""ProjectStatuses"" ps WHERE ps.""Id"" = entity.""Status"" AND ps.""Type"" = 5  AND ps.""IsDeleted"" = false )");
			}

			return condition;
		}

		/// <summary>
		/// Turns each additional filter into one SQL fragment and adds the set to condition as a
		/// single entry. Filters that resolve to an empty string, such as unknown field names or
		/// unsupported comparisons, are skipped. The survivors are combined with OR or AND
		/// according to FiltersLogic, and the result is then ANDed with every other condition.
		/// </summary>
		private static void FillFilterConditions(GetProjectTaskRequest request, List<string> condition, DynamicParameters p)
		{
			if (!request.Filters.FastAny())
			{
				return;
			}

			var filterConditions = new List<string>();
			var filterIndex = 0;
			foreach (var additionalTaskFilter in request.Filters)
			{
				var fieldName = additionalTaskFilter.FieldName.ToLowerInvariantLocal();
				// The index advances for every filter, skipped ones included, so parameter names
				// stay unique but may leave gaps. For filters [title, unknown, priority], the
				// names are filterValue0, filterValue1 (unused) and filterValue2.
				var parameterName = string.Format(CultureInfo.InvariantCulture, "filterValue{0}", filterIndex++);
				// The field name is matched against these lowercase keys after
				// ToLowerInvariantLocal. Any name that starts with attribute goes to
				// GetAttributeCondition, and readid compares against the UserReads join from
				// Select.
				var filterCondition = fieldName switch
				{
					"tag" or "tags" or "label" or "labelid" or "labelids" => GetLabelCondition(additionalTaskFilter, p, parameterName),
					var value when value.StartsWith("attribute", StringComparison.Ordinal) => GetAttributeCondition(additionalTaskFilter, p, parameterName),
					"id" => GetFieldCondition(additionalTaskFilter, "entity.\"Id\"", TaskFilterValueKind.Number, p, parameterName),
					"typeid" => GetFieldCondition(additionalTaskFilter, "entity.\"TypeId\"", TaskFilterValueKind.Number, p, parameterName),
					"authorid" => GetFieldCondition(additionalTaskFilter, "entity.\"AuthorId\"", TaskFilterValueKind.Number, p, parameterName),
					"parentid" => GetFieldCondition(additionalTaskFilter, "entity.\"ParentId\"", TaskFilterValueKind.Number, p, parameterName),
					"priority" => GetFieldCondition(additionalTaskFilter, "entity.\"Priority\"", TaskFilterValueKind.Number, p, parameterName),
					"order" => GetFieldCondition(additionalTaskFilter, "entity.\"Order\"", TaskFilterValueKind.Number, p, parameterName),
					"status" => GetFieldCondition(additionalTaskFilter, "entity.\"Status\"", TaskFilterValueKind.Number, p, parameterName),
					"state" => GetFieldCondition(additionalTaskFilter, "entity.\"State\"", TaskFilterValueKind.Number, p, parameterName),
					"key" => GetFieldCondition(additionalTaskFilter, "entity.\"Key\"", TaskFilterValueKind.Text, p, parameterName),
					"title" => GetFieldCondition(additionalTaskFilter, "entity.\"Title\"", TaskFilterValueKind.Text, p, parameterName),
					"description" => GetFieldCondition(additionalTaskFilter, "entity.\"Description\"", TaskFilterValueKind.Text, p, parameterName),
					"sprintid" => GetFieldCondition(additionalTaskFilter, "entity.\"SprintId\"", TaskFilterValueKind.Number, p, parameterName),
					"projectid" => GetFieldCondition(additionalTaskFilter, "entity.\"ProjectId\"", TaskFilterValueKind.Number, p, parameterName),
					"timestamp" => GetFieldCondition(additionalTaskFilter, "entity.\"Timestamp\"", TaskFilterValueKind.Date, p, parameterName),
					"updated" => GetFieldCondition(additionalTaskFilter, "entity.\"Updated\"", TaskFilterValueKind.Date, p, parameterName),
					"startdate" => GetFieldCondition(additionalTaskFilter, "entity.\"StartDate\"", TaskFilterValueKind.Date, p, parameterName),
					"enddate" => GetFieldCondition(additionalTaskFilter, "entity.\"EndDate\"", TaskFilterValueKind.Date, p, parameterName),
					"duedate" => GetFieldCondition(additionalTaskFilter, "entity.\"DueDate\"", TaskFilterValueKind.Date, p, parameterName),
					"estimated" => GetFieldCondition(additionalTaskFilter, "entity.\"Estimated\"", TaskFilterValueKind.Number, p, parameterName),
					"timeleft" => GetFieldCondition(additionalTaskFilter, "entity.\"TimeLeft\"", TaskFilterValueKind.Number, p, parameterName),
					"timespent" => GetFieldCondition(additionalTaskFilter, "entity.\"TimeSpent\"", TaskFilterValueKind.Number, p, parameterName),
					"haslinks" => GetFieldCondition(additionalTaskFilter, "entity.\"HasLinks\"", TaskFilterValueKind.Bool, p, parameterName),
					"hasattributes" => GetFieldCondition(additionalTaskFilter, "entity.\"HasAttributes\"", TaskFilterValueKind.Bool, p, parameterName),
					"hasattachments" => GetFieldCondition(additionalTaskFilter, "entity.\"HasAttachments\"", TaskFilterValueKind.Bool, p, parameterName),
					"haschildren" => GetFieldCondition(additionalTaskFilter, "entity.\"HasChildren\"", TaskFilterValueKind.Bool, p, parameterName),
					"readid" => GetFieldCondition(additionalTaskFilter, "ur.\"Id\"", TaskFilterValueKind.Number, p, parameterName),
					"deleteuserid" => GetFieldCondition(additionalTaskFilter, "entity.\"DeleteUserId\"", TaskFilterValueKind.Number, p, parameterName),
					"performerid" => GetFieldCondition(additionalTaskFilter, "entity.\"PerformerId\"", TaskFilterValueKind.Number, p, parameterName),
					"performerroleid" => GetFieldCondition(additionalTaskFilter, "entity.\"PerformerRoleId\"", TaskFilterValueKind.Number, p, parameterName),
					_ => string.Empty
				};
				if (string.IsNullOrEmpty(filterCondition))
				{
					continue;
				}
				// Negate wraps the finished fragment, so a negated IsEmpty becomes NOT (field IS
				// NULL).
				if (additionalTaskFilter.Negate)
				{
					filterCondition = "NOT (" + filterCondition + ")";
				}
				filterConditions.Add(filterCondition);
			}
			if (filterConditions.Count == 0)
			{
				return;
			}
			// A single fragment is added without extra parentheses.
			if (filterConditions.Count == 1)
			{
				condition.Add(filterConditions[0]);
				return;
			}
			// For example, two filters with FiltersLogic Or become one entry (a OR b), so the OR
			// cannot leak into the surrounding AND chain.
			var compositionOperator = request.FiltersLogic == TaskFilterLogic.Or ? " OR " : " AND ";
			condition.Add("(" + string.Join(compositionOperator, filterConditions) + ")");
		}
		/// <summary>
		/// Maps a comparison onto one column. IsEmpty and IsNotEmpty need no value, and for text
		/// fields they also treat '' as empty. Comparisons without a column operator, None among
		/// them, return an empty string and the filter is dropped.
		/// </summary>
		private static string GetFieldCondition(AdditionalTaskFilter additionalTaskFilter, string field, TaskFilterValueKind valueKind, DynamicParameters p, string parameterName)
		{
			string sqlOperator;
			switch (additionalTaskFilter.Compare)
			{
				case TaskFilterCompare.IsEmpty:
					return valueKind == TaskFilterValueKind.Text ? $"({field} IS NULL OR {field}='')" : $"{field} IS NULL";
				case TaskFilterCompare.IsNotEmpty:
					return valueKind == TaskFilterValueKind.Text ? $"({field} IS NOT NULL AND {field}<>'')" : $"{field} IS NOT NULL";
				case TaskFilterCompare.NotEqual:
					// IS DISTINCT FROM treats NULL as an ordinary value. For example, Priority
					// NotEqual 2 keeps a task whose Priority is NULL, which <> would exclude.
					sqlOperator = " IS DISTINCT FROM ";
					break;
				case TaskFilterCompare.Equal:
					sqlOperator = "=";
					break;
				case TaskFilterCompare.MoreThan:
					sqlOperator = ">";
					break;
				case TaskFilterCompare.LessThan:
					sqlOperator = "<";
					break;
				case TaskFilterCompare.MoreOrEqual:
					sqlOperator = ">=";
					break;
				case TaskFilterCompare.LessOrEqual:
					sqlOperator = "<=";
					break;
				case TaskFilterCompare.None:
				default:
					return string.Empty;
			}
			// The raw value is converted by TaskFilterValueConverter according to the column kind;
			// a value that does not convert is rejected with BadRequest before any SQL runs.
			if (!TaskFilterValueConverter.TryConvert(additionalTaskFilter.Value, valueKind, out object convertedValue))
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Incorrect filter value for field " + additionalTaskFilter.FieldName);
			}
			p.Add(parameterName, convertedValue);
			return field + sqlOperator + ":" + parameterName;
		}
		/// <summary>
		/// Tests a task's label links. IsEmpty and IsNotEmpty check whether any link exists, and
		/// Equal or NotEqual check for one label id. Any other comparison yields an empty string.
		/// </summary>
		private static string GetLabelCondition(AdditionalTaskFilter additionalTaskFilter, DynamicParameters p, string parameterName)
		{
			var labelsSubQuery = "SELECT 1 FROM public.\"ProjectTaskLabelLinks\" ll " +
				$"WHERE ll.\"EntityId\"=entity.\"Id\" AND ll.\"EntityType\"={(int)EntityTypes.ProjectTask}";
			switch (additionalTaskFilter.Compare)
			{
				case TaskFilterCompare.IsEmpty:
					return "NOT EXISTS (" + labelsSubQuery + ")";
				case TaskFilterCompare.IsNotEmpty:
					return "EXISTS (" + labelsSubQuery + ")";
				case TaskFilterCompare.Equal:
				case TaskFilterCompare.NotEqual:
					if (!TaskFilterValueConverter.TryConvert(additionalTaskFilter.Value,
							TaskFilterValueKind.Number, out object labelIdObj))
					{
						throw new ApiException(ApiStatusCode.BadRequest, "Incorrect filter value for field " + additionalTaskFilter.FieldName);
					}
					p.Add(parameterName, labelIdObj);
					var labelEquals = $"EXISTS ({labelsSubQuery} AND ll.\"LabelId\"=:{parameterName})";
					// NotEqual is NOT EXISTS, so tasks with no labels at all also match.
					return additionalTaskFilter.Compare == TaskFilterCompare.NotEqual ? "NOT " + labelEquals : labelEquals;
				default:
					return string.Empty;
			}
		}
		/// <summary>
		/// Tests ProjectTaskAttributeValues rows of the task, optionally restricted to one
		/// attribute. Apart from Like, the value is bound as converted text and compared against
		/// av."Value".
		/// </summary>
		private static string GetAttributeCondition(AdditionalTaskFilter additionalTaskFilter, DynamicParameters p, string parameterName)
		{
			long? attributeId = null;
			// All digits in the field name are collected into the attribute id. For example,
			// attribute42 restricts to AttributeId 42, while plain attribute has no digits and
			// matches values of any attribute.
			if (long.TryParse(new string(additionalTaskFilter.FieldName.Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedAttributeId))
			{
				attributeId = parsedAttributeId;
			}
			var attributeIdFilter = attributeId is not null
				? $" AND av.\"AttributeId\"={attributeId.Value}"
				: string.Empty;
			var valuesSubQuery = "SELECT 1 FROM public.\"ProjectTaskAttributeValues\" av WHERE av.\"TaskId\"=entity.\"Id\"" + attributeIdFilter;
			switch (additionalTaskFilter.Compare)
			{
				case TaskFilterCompare.IsEmpty:
					return "NOT EXISTS (" + valuesSubQuery + ")";
				case TaskFilterCompare.IsNotEmpty:
					return "EXISTS (" + valuesSubQuery + ")";
				case TaskFilterCompare.None:
					return string.Empty;
			}
			if (!TaskFilterValueConverter.TryConvert(additionalTaskFilter.Value,
					TaskFilterValueKind.Text, out object attributeValue))
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Incorrect filter value for field " + additionalTaskFilter.FieldName);
			}
			// Like wraps the text in % and uses ILIKE, so the match is a case-insensitive
			// substring test.
			if (additionalTaskFilter.Compare == TaskFilterCompare.Like)
			{
				p.Add(parameterName, $"%{attributeValue}%");
				return $"EXISTS ({valuesSubQuery} AND av.\"Value\" ILIKE :{parameterName})";
			}
			p.Add(parameterName, attributeValue);
			var sqlOperator = additionalTaskFilter.Compare switch
			{
				TaskFilterCompare.Equal => "=",
				TaskFilterCompare.MoreThan => ">",
				TaskFilterCompare.LessThan => "<",
				TaskFilterCompare.MoreOrEqual => ">=",
				TaskFilterCompare.LessOrEqual => "<=",
				TaskFilterCompare.NotEqual => " IS DISTINCT FROM ",
				_ => string.Empty
			};
			if (string.IsNullOrEmpty(sqlOperator))
			{
				return string.Empty;
			}
			// NotEqual is NOT EXISTS of an equal value, so tasks that have no such attribute value
			// at all also match.
			if (additionalTaskFilter.Compare == TaskFilterCompare.NotEqual)
			{
				return $"NOT EXISTS ({valuesSubQuery} AND av.\"Value\"=:{parameterName})";
			}
			return $"EXISTS ({valuesSubQuery} AND av.\"Value\"{sqlOperator}:{parameterName})";
		}
		/// <summary>
		/// Looks the task up by Id alone with no State filter, so closed or deleted rows are
		/// returned too. FirstOrDefault yields null when the id is absent, and userId falls back to
		/// -1 for the read join.
		/// </summary>
		public ProjectTask GetById(long id, User user)
		{
			var condition = new List<string> { "entity.\"Id\"=:id" };
			var query = $"{Select} {SqlHelper.GetWhere(condition)}";
			var parameters = new { id = id, userId = user?.Id ?? -1 };
			using var conn = GetConnection();
			return conn.Query<ProjectTask>(query, parameters).FirstOrDefault();
		}
		/// <summary>
		/// An empty id list returns an empty list without a query.
		/// </summary>
		public List<ProjectTask> GetByIds(ICollection<long> ids, User user)
		{
			if (!ids.FastAny())
			{
				return new List<ProjectTask>(0);
			}
			var condition = new List<string> { $"entity.\"Id\" IN ({string.Join(",", ids)})" };
			var query = $"{Select} {SqlHelper.GetWhere(condition)}";
			var parameters = new { userId = user?.Id ?? -1 };
			using var conn = GetConnection();
			return conn.Query<ProjectTask>(query, parameters).ToList();
		}
		/// <summary>
		/// Returns each project id once, however many of the given tasks belong to it. The ids are
		/// inlined, so no parameters are bound.
		/// </summary>
		public List<long> GetProjectIdsByIds(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return new List<long>(0);
			}
			var condition = new List<string>();
			var idsStr = string.Join(",", ids);
			condition.Add($"entity.\"Id\" IN ({idsStr})");
			var whereStr = SqlHelper.GetWhere(condition);
			var query = @"SELECT DISTINCT entity.""ProjectId"" FROM public.""ProjectTasks"" entity " + whereStr;
			using var conn = GetConnection();
			return conn.Query<long>(query, null).ToList();
		}

		/// <summary>
		/// Moves a task to position newOrder among its siblings in the same sprint, optionally
		/// changing its parent and state. The shift and the final update run in one transaction, so
		/// either both apply or neither does. For example, with sibling orders 1, 2 and 3, moving a
		/// task to 2 turns the old 2 and 3 into 3 and 4, and the task gets 2.
		/// </summary>
		public void UpdateOrder(UpdateProjectTaskOrderRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			var queries = new List<string>();
			var sets = new List<string>();

			var parameters = new DynamicParameters();
			parameters.Add("id", request.Id);
			parameters.Add("newOrder", request.NewOrder);
			parameters.Add("newParentId", request.NewParentId);
			parameters.Add("parentId", request.ParentId);
			parameters.Add("sprintId", request.SprintId);

			if (request.State != null)
			{
				parameters.Add("newState", request.State.Value);
			}

			sets.Add("\"Order\"=@newOrder");

			// Both branches give request.NewParentId, so siblings are always shifted under the
			// destination parent.
			var parentId = request.NewParentId != request.ParentId ? request.NewParentId : request.ParentId;
			if (parentId != null)
			{
				// Rows with Order >= newOrder move down one place. If the moved task itself falls
				// in that range, the final UPDATE overwrites its shifted Order.
				queries.Add($@"UPDATE public.""ProjectTasks"" SET ""Order""=""Order""+1 WHERE ""SprintId"" =@sprintId AND ""ParentId""= {parentId.Value} AND ""Order"">=@newOrder;");
			}
			else
			{
				queries.Add(@$"UPDATE public.""ProjectTasks"" SET ""Order""=""Order""+1 WHERE ""SprintId"" =@sprintId AND ""ParentId"" is null AND ""Order"">=@newOrder;");
			}
			if (request.NewParentId != request.ParentId)
			{
				sets.Add("\"ParentId\"=@newParentId");
			}

			if (request.State != null)
			{
				sets.Add("\"State\"=@newState");
			}
			// A plain reorder keeps Updated; it is bumped only when the parent or the state
			// changes.
			if (request.NewParentId != request.ParentId || request.State != null)
			{
				sets.Add($"\"Updated\"=timezone('utc', now())");
			}

			queries.Add(@$"UPDATE public.""ProjectTasks"" SET {string.Join(" , ", sets)} WHERE ""Id""=@id;");
			var query = string.Join(" ", queries);
			using var conn = GetConnection();
			using var tran = conn.BeginTransaction();
			try
			{
				conn.Execute(query, parameters, tran);
				tran.Commit();
			}
			catch
			{
				tran.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Returns one more than the highest Order in the project; for example, a maximum of 7
		/// gives 8. With no tasks, MAX is NULL, Dapper reads it as 0, and the result is 1.
		/// </summary>
		public long GetNextOrder(long projectId)
		{
			var query =
				$@"SELECT MAX(""Order"") FROM public.""ProjectTasks"" 
				  WHERE  ""ProjectId""={projectId}; ";
			using var conn = GetConnection();
			return conn.ExecuteScalar<long>(query) + 1;
		}
		/// <summary>
		/// Keys can repeat, so the query prefers a task in Default state and then the highest Id.
		/// For example, key rows with Ids 5 (Default) and 9 (Closed) return 5.
		/// </summary>
		public ProjectTask GetByKey(string key, User user)
		{
			var condition = new List<string> { "entity.\"Key\"=:key" };
			var query = $"{Select} {SqlHelper.GetWhere(condition)} " +
				$"ORDER BY (entity.\"State\" = {ProjectState.Default.GetHashCode()}) DESC, entity.\"Id\" DESC LIMIT 1";

			var parameters = new { key = key, userId = user?.Id ?? -1 };

			using var conn = GetConnection();
			return conn.Query<ProjectTask>(query, parameters).FirstOrDefault();
		}

		public ProjectTask GetByKeyInRoot(string key, long rootProjectId)
		{
			// Поиск по Key только среди задач одного рута: для типов status=Key ссылка должна уходить в задачу,
			// принадлежащую той же корневой Папке/Проекту, где задан status (иначе переход попадёт в чужой рут).
			var condition = new List<string>
			{
				"entity.\"Key\"=:key",
				"COALESCE(entity.\"RootProjectId\", (SELECT COALESCE(p.\"RootProjectId\", p.\"Id\") FROM public.\"Projects\" p WHERE p.\"Id\" = entity.\"ProjectId\")) = :rootProjectId"
			};
			var query = $"{Select} {SqlHelper.GetWhere(condition)}";
			// userId -1 only satisfies the Select join. The root is the task's RootProjectId, or
			// else its project's RootProjectId, or else the project's own Id, so tasks directly in
			// project 12 and tasks in a subproject rooted at 12 both match rootProjectId 12.
			var parameters = new { key = key, rootProjectId = rootProjectId, userId = -1 };

			using var conn = GetConnection();
			return conn.Query<ProjectTask>(query, parameters).FirstOrDefault();
		}

		/// <summary>
		/// Removes only ProjectTasks rows, matched by the inlined ids; an empty list returns before
		/// building the IN clause.
		/// </summary>
		public void Delete(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}
			var condition = new List<string> { $"\"Id\" IN({string.Join(",", ids)})" };
			var query = $@"DELETE FROM public.""ProjectTasks"" {SqlHelper.GetWhere(condition)}";

			using var conn = GetConnection();
			conn.Execute(query);
		}
		/// <summary>
		/// The same WHERE text is reused for both tables, since each has a ProjectId column. The
		/// batch removes the project's tasks and the links stored under that project.
		/// </summary>
		public void DeleteByProjectId(long id)
		{
			var condition = new List<string> { $"\"ProjectId\"={id}" };
			var wherStr = SqlHelper.GetWhere(condition);
			var query = @$"DELETE FROM public.""ProjectTasks"" {wherStr};" + @$"DELETE FROM public.""ProjectTaskLinks"" {wherStr};";

			using var conn = GetConnection();
			conn.Execute(query);
		}

		/// <summary>
		/// Returns the project's own types together with the shared types that have a NULL
		/// ProjectId; a projectId of 0 or less returns only the shared ones. Deleted types are not
		/// filtered out here.
		/// </summary>
		public List<ProjectTaskType> GetTypes(long projectId)
		{
			var condition = new List<string>();
			if (projectId > 0)
			{
				condition.Add($"\"ProjectId\"={projectId}");
			}
			//добавляем типы по умолчанию
			condition.Add($"\"ProjectId\" IS NULL");

			var query = $@"{SelectTypes} {SqlHelper.GetWhere(condition, " OR ")}";
			using var conn = GetConnection();
			return conn.Query<ProjectTaskType>(query).ToList();
		}

		public List<ProjectTaskType> GetTypes(ProjectIdsRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			// When IsDeleted is false, the interpolated C# bool renders as False, which PostgreSQL
			// reads as the boolean literal, so only undeleted types pass. When it is true, no
			// deletion filter is added and both kinds are returned.
			var condition = $@" (""ProjectId"" IS NULL {(request.Ids.FastAny() ? " OR \"ProjectId\" IN(SELECT unnest(:projectIds))" : string.Empty)}) {(request.IsDeleted ? string.Empty : $" AND \"IsDeleted\" = {request.IsDeleted} ")} ";
			var query = $@"{SelectDistinctTypes} WHERE {condition};";
			using var conn = GetConnection();
			return conn.Query<ProjectTaskType>(query, new { projectIds = request.Ids.ToArray() }).ToList();
		}

		/// <summary>
		/// Uses the same IsDeleted rule as GetTypes; an empty id list returns an empty list without
		/// a query.
		/// </summary>
		public List<ProjectTaskType> GetTypesByIds(ProjectIdsRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			if (!request.Ids.FastAny())
			{
				return new List<ProjectTaskType>(0);
			}
			var idsStr = string.Join(",", request.Ids);
			var query = $@"{SelectTypes} WHERE ""Id"" IN({idsStr}) {(request.IsDeleted ? string.Empty : $" AND \"IsDeleted\" = {request.IsDeleted} ")} ;";
			using var conn = GetConnection();
			return conn.Query<ProjectTaskType>(query).ToList();
		}

		/// <summary>
		/// Soft delete: the rows stay and only IsDeleted is set.
		/// </summary>
		public void DeleteTypes(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}
			var idsStr = string.Join(",", ids);
			var query = @$"UPDATE public.""ProjectTaskTypes"" SET ""IsDeleted"" = true WHERE ""Id"" IN({idsStr});";
			using var conn = GetConnection();
			conn.Execute(query);
		}
		/// <summary>
		/// Inserts a new link or edits an existing one, keeping HasLinks on the affected tasks in
		/// step in the same round trip. On insert, both ends get HasLinks true and a new Updated;
		/// on edit, the flag is recomputed from the remaining links.
		/// </summary>
		public ProjectTaskLink SaveLink(ProjectTaskLink item)
		{
			ArgumentNullException.ThrowIfNull(item);

			var parameters = new { item.Id, item.FromId, type = (int)item.Type, item.ToId, item.ProjectId };
			using var conn = GetConnection();
			if (item.Id == 0)
			{
				// ON CONFLICT DO NOTHING leaves inserted empty for a duplicate link. The final
				// SELECT then returns no row, item.Id becomes 0 and no task flag changes. The
				// updated CTE still runs, because PostgreSQL executes data-modifying WITH clauses
				// even when the final SELECT does not read them.
				item.Id = conn.ExecuteScalar<long>(
					$@"WITH inserted AS (
						INSERT INTO public.""ProjectTaskLinks""(""ToId"", ""FromId"", ""ProjectId"", ""Type"")
						SELECT :ToId, :FromId, :ProjectId, :Type
						ON CONFLICT (""FromId"", ""ToId"", ""ProjectId"", ""Type"") DO NOTHING
						RETURNING ""Id"", ""FromId"", ""ToId""
					), updated AS (
						UPDATE public.""ProjectTasks""
						SET ""HasLinks"" = true, ""Updated"" = timezone('utc', now())
						WHERE ""Id"" IN (SELECT ""FromId"" FROM inserted UNION SELECT ""ToId"" FROM inserted)
					)
					SELECT ""Id"" FROM inserted;", parameters);
			}
			else
			{
				// Правка связи: пересчитываем HasLinks у концов связи по имеющимся связям.
				var oldEnds = conn.QueryFirst<(long FromId, long ToId)>(
					@"UPDATE public.""ProjectTaskLinks""
					SET ""ToId"" = :ToId, ""FromId"" = :FromId, ""Type"" = :Type, ""ProjectId"" = :ProjectId
					WHERE ""Id"" = :Id
					RETURNING ""FromId"", ""ToId"";", parameters);
				if (oldEnds.FromId != 0 || oldEnds.ToId != 0)
				{
					// Up to four task ids are collected and deduplicated. Each of these tasks gets
					// HasLinks true if any link still touches it in either direction.
					var affectedIds = new[] { oldEnds.FromId, oldEnds.ToId, item.FromId, item.ToId }.Distinct().ToArray();
					conn.Execute(
						@"UPDATE public.""ProjectTasks"" t
						SET ""HasLinks"" = (
							EXISTS (SELECT 1 FROM public.""ProjectTaskLinks"" l WHERE l.""FromId"" = t.""Id"")
							OR
							EXISTS (SELECT 1 FROM public.""ProjectTaskLinks"" l WHERE l.""ToId"" = t.""Id"")
						), ""Updated"" = timezone('utc', now())
						WHERE t.""Id"" = ANY(:TaskIds);", new { TaskIds = affectedIds });
				}
			}
			return item;
		}

		/// <summary>
		/// Returns the links where either end is among taskIds and both ends are in one of the
		/// given states. With no states given, Default, Open and Open2 are used.
		/// </summary>
		public List<ProjectTaskLink> GetLinks(ICollection<long> taskIds, IEnumerable<ProjectState> states = null)
		{
			if (!states.FastAny())
			{
				states = new List<ProjectState> { ProjectState.Default, ProjectState.Open, ProjectState.Open2 };
			}

			var query = @"
				SELECT 
					l.""Id"", l.""ToId"", l.""FromId"", l.""ProjectId"", l.""Type""
				FROM 
					public.""ProjectTaskLinks"" l
					JOIN public.""ProjectTasks"" pt_from ON l.""FromId"" = pt_from.""Id""
					JOIN public.""ProjectTasks"" pt_to ON l.""ToId"" = pt_to.""Id""
				WHERE 
					(l.""FromId"" IN (SELECT unnest(:taskIds)) OR l.""ToId"" IN (SELECT unnest(:taskIds)))
					AND pt_from.""State"" IN (SELECT unnest(:taskStates))
					AND pt_to.""State"" IN (SELECT unnest(:taskStates));
                ";

			// States are bound as their integer values to match the State column, and taskIds is
			// bound as an array for unnest.
			var parameters = new { taskIds = taskIds, taskStates = states.Select(x => (int)x).ToList() };

			using var conn = GetConnection();
			return conn.Query<ProjectTaskLink>(query, parameters).ToList();
		}

		/// <summary>
		/// Returns null when no link has that id.
		/// </summary>
		public ProjectTaskLink GetLinkById(long id)
		{
			var query =
				$@"SELECT ""Id"",""ToId"",""FromId"",""ProjectId"",""Type"" FROM public.""ProjectTaskLinks""
				  WHERE ""Id""={id}";
			using var conn = GetConnection();
			return conn.Query<ProjectTaskLink>(query).FirstOrDefault();
		}

		/// <summary>
		/// Deletes the links and recomputes HasLinks on both ends of each one in a single
		/// statement. Every part of a WITH statement sees the same snapshot, so the deleted rows
		/// are still visible to the UPDATE; the NOT IN (SELECT "Id" FROM deleted) filter is what
		/// excludes them.
		/// </summary>
		public void DeleteLink(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}
			var idsStr = string.Join(",", ids);
			var query1 = $@" WITH deleted AS (" +
				$@" DELETE FROM public.""ProjectTaskLinks"" " +
				$@" WHERE ""Id"" IN({idsStr}) " +
				$@" RETURNING ""Id"", ""FromId"", ""ToId""), " +
				$@" affected AS (" +
				$@" SELECT ""FromId"" AS ""TaskId"" FROM deleted " +
				$@" UNION " +
				$@" SELECT ""ToId"" AS ""TaskId"" FROM deleted)";
			// Sweep по обоим концам удалённых связей: FromId и ToId могут жить в разных проектах,
			// и для ToId-задачи тоже нужно пересчитать HasLinks (иначе в чужом проекте backlink копится).
			var query2 = @"UPDATE public.""ProjectTasks"" t
				SET ""HasLinks"" = EXISTS (
					SELECT 1 FROM public.""ProjectTaskLinks"" l
					WHERE (l.""FromId"" = t.""Id"" OR l.""ToId"" = t.""Id"")
					  AND l.""Id"" NOT IN (SELECT ""Id"" FROM deleted)
				), ""Updated"" = timezone('utc', now())
				FROM affected a WHERE t.""Id"" = a.""TaskId"";";
			// query1 ends with the affected CTE and query2 is its main statement, so together they
			// form one SQL statement.
			var query = $"{query1} {query2}";
			using var conn = GetConnection();
			conn.Execute(query);
		}
		/// <summary>
		/// Matches the ProjectId stored on the link row itself.
		/// </summary>
		public void DeleteLinks(long projectId)
		{
			var query = $@"DELETE FROM public.""ProjectTaskLinks"" WHERE ""ProjectId""={projectId}";
			using var conn = GetConnection();
			conn.Execute(query);
		}

		/// <summary>
		/// Удаляет связи задач по ids и пересчитывает HasLinks у обоих концов удалённых связей
		/// относительно оставшихся связей.
		/// </summary>
		public void DeleteLinkByTaskIds(ICollection<long> ids)
		{
			// The snapshot rule from DeleteLink applies here as well. Instead of excluding the
			// deleted ids, the EXISTS skips every link that touches any of the given tasks. For
			// example, deleting links of task 5 leaves task 8 with HasLinks true only if 8 has a
			// link that does not involve 5.
			if (!ids.FastAny())
			{
				return;
			}
			var idsStr = string.Join(",", ids);
			// Sweep по обоим концам удалённых связей: FromId и ToId могут жить в разных проектах,
			// и для ToId-задачи тоже нужно пересчитать HasLinks (иначе в чужом проекте backlink копится).
			var query2 = $@"WITH deleted_links AS (" +
				$@"DELETE FROM public.""ProjectTaskLinks"" " +
				$@" WHERE ""FromId"" IN({idsStr}) OR ""ToId"" IN({idsStr}) " +
				$@" RETURNING ""FromId"", ""ToId"" ), " +
				$@" affected_tasks AS (" +
				$@"SELECT ""FromId"" AS ""TaskId"" FROM deleted_links " +
				$@" UNION " +
				$@" SELECT ""ToId"" AS ""TaskId"" FROM deleted_links) " +
				$@"UPDATE public.""ProjectTasks"" t " +
				$@" SET ""HasLinks"" = EXISTS (" +
				$@"SELECT 1 FROM public.""ProjectTaskLinks"" l " +
				$@" WHERE (l.""FromId"" = t.""Id"" OR l.""ToId"" = t.""Id"") " +
				$@" AND l.""FromId"" NOT IN({idsStr}) AND l.""ToId"" NOT IN({idsStr}))," +
				$@" ""Updated"" = timezone('utc', now()) " +
				$@" FROM affected_tasks a WHERE t.""Id"" = a.""TaskId"" ";
			using var conn = GetConnection();
			conn.Execute(query2);
		}


		/// <summary>
		/// A null list returns null, and an empty list is returned unchanged. New types get their
		/// generated Id written back, and the same list instance is returned.
		/// </summary>
		public List<ProjectTaskType> Save(List<ProjectTaskType> items)
		{
			if (items == null)
			{
				return null;
			}
			if (!items.FastAny())
			{
				return items;
			}
			foreach (var item in items)
			{
				var parameters = new
				{
					item.Id
				,
					item.Name
				,
					item.ProjectId
				,
					item.Color
				,
					item.Icon
				,
					item.IconId
				,
					item.ImageId
				,
					type = (int)item.Type
				,
					item.Order
				,
					item.PatternId
				};
				// Each item opens its own connection, and items are saved one at a time without a
				// shared transaction.
				using var conn = GetConnection();
				if (item.Id == 0)
				{
					item.Id = conn.ExecuteScalar<long>(
						$@"INSERT INTO public.""ProjectTaskTypes""(""PatternId"",""Order"",""Name"", ""Color"", ""IconId"",""Icon"",""ImageId"", ""ProjectId"",""Type"")
					  SELECT :PatternId,:Order,:Name, :Color, :IconId,:Icon,:ImageId, :ProjectId,:Type RETURNING ""Id"";", parameters);
				}
				else
				{
					// The ProjectId IS NOT NULL guard means shared types with a NULL ProjectId are
					// never changed by this update.
					conn.Execute($@"UPDATE public.""ProjectTaskTypes""
					SET  ""PatternId""=:PatternId,""Order""=:Order,""IconId""=:IconId,""Name""=:Name, ""Color""=:Color, ""Icon""=:Icon,""ImageId""=:ImageId, ""ProjectId""=:ProjectId,""Type""=:Type 
					WHERE ""Id""=:Id
					AND ""ProjectId"" is not null", parameters);
				}
			}
			return items;
		}
		/// <summary>
		/// Saves the assignments one by one through SavePerformersByIds; a null or empty list does
		/// nothing.
		/// </summary>
		public void SavePerformers(List<ProjectTaskUserPerformer> items)
		{
			if (items == null)
			{
				return;
			}
			if (!items.FastAny())
			{
				return;
			}

			foreach (var item in items)
			{
				SavePerformersByIds(item.TaskId, item.ProjectId, item.UserId, item.RootProjectId);
			}
		}

		/// <summary>
		/// A userId or taskId of 0 is rejected with ArgumentNullException before any SQL runs. The
		/// insert is skipped when the same task and user pair already exists, so repeated calls
		/// leave a single row. The task's Updated is bumped either way.
		/// </summary>
		public ProjectTaskUserPerformer SavePerformersByIds(long taskId, long projectId, long userId, long? rootProjectId)
		{
			if (userId == 0)
			{
				throw new ArgumentNullException(nameof(userId));
			}

			if (taskId == 0)
			{
				throw new ArgumentNullException(nameof(taskId));
			}

			var item = new ProjectTaskUserPerformer()
			{
				UserId = userId,
				ProjectId = projectId,
				TaskId = taskId,
				RootProjectId = rootProjectId
			};
			using var conn = GetConnection();
			var query = @$"INSERT INTO public.""ProjectTaskUserPerformer"" (""UserId"",""TaskId"",""ProjectId"", ""RootProjectId"") SELECT :UserId, :TaskId,:ProjectId, :RootProjectId WHERE NOT EXISTS 
(SELECT ra.""UserId"" FROM public.""ProjectTaskUserPerformer"" ra where ra.""TaskId"" = :TaskId AND ra.""UserId"" = :UserId LIMIT 1);
UPDATE public.""ProjectTasks"" SET ""Updated""=now() WHERE ""Id""=:TaskId;";
			conn.Execute(query, item);
			return item;
		}

		/// <summary>
		/// Without ids, every performer of the task is removed; with ids, only those users are
		/// removed. In both cases the task's Updated is bumped.
		/// </summary>
		public void DeletePerformer(long taskId, ICollection<long> ids = null)
		{
			var query = $"";
			var conditions = "";
			if (ids.FastAny())
			{
				conditions += $" AND \"UserId\" IN (SELECT unnest(:ids) )";
			}

			query += $@"DELETE FROM public.""ProjectTaskUserPerformer"" WHERE ""TaskId"" = :taskId { conditions };
						UPDATE public.""ProjectTasks"" SET ""Updated""=now() WHERE ""Id""=:taskId;";
			using var conn = GetConnection();
			conn.Execute(query, new { taskId = taskId, ids = ids });
		}

		public List<long> GetPerformersIdsByTaskId(long taskId)
		{
			var query =
				$@"SELECT ""UserId"" FROM public.""ProjectTaskUserPerformer"" ptup " +
				$@" WHERE ptup.""TaskId""=:taskId ";

			using var conn = GetConnection();
			return conn.Query<long>(query, new { taskId = taskId }).ToList();
		}

		/// <summary>
		/// Sums Estimated, TimeLeft and TimeSpent over the task and its descendants; the results
		/// come back in that order. Descendants in Closed, Error or Error2 are skipped together
		/// with their whole subtree, since the recursion only follows included rows, while the root
		/// task always counts. For example, a root with Estimated 5, an open child with 3 and a
		/// closed child with 10 that has a grandchild with 2 give 8.
		/// </summary>
		public (long, long, long) GetTimeTotals(long taskId)
		{
			var query = $@"WITH RECURSIVE subtree AS (
				SELECT ""Id"",""Estimated"",""TimeLeft"",""TimeSpent"" FROM public.""ProjectTasks"" WHERE ""Id""=:taskId
				UNION ALL
				SELECT c.""Id"",c.""Estimated"",c.""TimeLeft"",c.""TimeSpent"" FROM public.""ProjectTasks"" c
				INNER JOIN subtree s ON c.""ParentId""=s.""Id""
				WHERE c.""State"" NOT IN ({ProjectState.Closed.GetHashCode()},{ProjectState.Error.GetHashCode()},{ProjectState.Error2.GetHashCode()})
				)
				SELECT COALESCE(SUM(""Estimated""),0),COALESCE(SUM(""TimeLeft""),0),COALESCE(SUM(""TimeSpent""),0) FROM subtree;";

			using var conn = GetConnection();
			return conn.QueryFirst<(long, long, long)>(query, new { taskId = taskId });
		}

		public List<ProjectTaskUserPerformer> GetPerformersByTaskId(long taskId)
		{
			// Wraps the id in a list and reuses the collection overload.
			var taskIds = new List<long> { taskId };
			return GetPerformersByTaskId(taskIds);
		}
		/// <summary>
		/// This overload has no empty-list guard; an empty collection unnests to no rows and
		/// returns an empty list.
		/// </summary>
		public List<ProjectTaskUserPerformer> GetPerformersByTaskId(ICollection<long> taskIds)
		{
			var query =
				$@"SELECT ptup.""UserId"", ptup.""TaskId"" , ptup.""ProjectId"" FROM public.""ProjectTaskUserPerformer"" ptup left join public.""ProjectTasks"" pt on pt.""Id"" = ptup.""TaskId""" +
				$@" WHERE ptup.""TaskId"" IN (SELECT unnest(:taskIds)) ";
			using var conn = GetConnection();
			return conn.Query<ProjectTaskUserPerformer>(query, new { taskIds = taskIds }).ToList();
		}

		/// <summary>
		/// Returns an empty list without a query when no ids are given; otherwise the ids are bound
		/// as an array for ANY.
		/// </summary>
		public async Task<List<ProjectTaskUserPerformer>> GetPerformersByTaskIdsAsync(ICollection<long> taskIds)
		{
			if (!taskIds.FastAny())
			{
				return new List<ProjectTaskUserPerformer>(0);
			}

			var param = new { taskIds = taskIds };

			using var connection = await GetConnectionAsync().ConfigureAwait(false);
			return (await connection.QueryAsync<ProjectTaskUserPerformer>(
				@"SELECT ""UserId"", ""TaskId"", ""ProjectId"" FROM public.""ProjectTaskUserPerformer"" WHERE ""TaskId"" = ANY(:taskIds)", param).ConfigureAwait(false))
			.ToList();
		}

		/// <summary>
		/// A project id matches assignments stored directly under that project and those whose root
		/// project it is.
		/// </summary>
		public async Task<List<ProjectTaskUserPerformer>> GetPerformersByProjectIdsAsync(ICollection<long> projectIds)
		{
			if (!projectIds.FastAny())
			{
				return new List<ProjectTaskUserPerformer>(0);
			}

			var param = new { projectIds = projectIds };

			using var connection = await GetConnectionAsync().ConfigureAwait(false);
			return (await connection.QueryAsync<ProjectTaskUserPerformer>(
				@"SELECT ""UserId"", ""TaskId"", ""ProjectId"" FROM public.""ProjectTaskUserPerformer"" WHERE ""ProjectId"" = ANY(:projectIds) or ""RootProjectId"" = ANY(:projectIds)", param).ConfigureAwait(false))
			.ToList();
		}
	}
}

/*
 * Reads and writes project tasks, task types, task links and task performers on SQL Server through
 * Dapper. Each method opens its own connection from RepositoryBase and sends one batch of T-SQL.
 * Most id lists go in through ToLongIds and are read in SQL as SELECT [Id] FROM @name. GetAsync,
 * GetByRequest and GetCounters share GetCondition, which turns a GetProjectTaskRequest into
 * conditions over the alias entity plus a DynamicParameters bag that always carries @userId;
 * FillFilterConditions and its three helpers add the request's free-form filters to that list, and
 * PrepareSelect adds ordering, paging and the optional child check. HasChildren and HasLinks are
 * kept as stored columns: HasChildren is recomputed through the UpdateChildren text and HasLinks
 * by the link methods, while most writes stamp Updated. Only UpdateOrder uses an explicit
 * transaction; the other multi-statement batches run as one command without one.
 */
using System.Globalization;
using Dapper;
using Storage.Dal.Postgre.Impl.Projects;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Impl.Projects
{
	/// <summary>
	/// Project tasks, their types, links and performers, on SQL Server.
	/// </summary>
	public sealed class ProjectTaskRepository : RepositoryBase, IProjectTaskRepository
	{
		/// <summary>
		/// Column list shared by the type reads; IsDeleted comes back with each row, so callers
		/// also see the types that DeleteTypes marked.
		/// </summary>
		private const string SelectTypes = @"SELECT [Id], [Name], [Color], [ImageId], [IconId], [Icon], [ProjectId], [Type], [PatternId], [Order], [IsDeleted] FROM [dbo].[ProjectTaskTypes] with(nolock)";

		/// <summary>
		/// The same columns with DISTINCT, used only by GetTypes(ProjectIdsRequest).
		/// </summary>
		private const string SelectDistinctTypes = @"SELECT DISTINCT [Id], [Name], [Color], [ImageId], [IconId], [Icon], [ProjectId], [Type], [PatternId], [Order], [IsDeleted] FROM [dbo].[ProjectTaskTypes] with(nolock)";

		/// <summary>
		/// Tasks with ReadId, the user's (@userId) read mark; the conditions rely on the alias entity.
		/// </summary>
		private static readonly string Select = $@"SELECT entity.[State], entity.[HasChildren], entity.[Order], entity.[HasAttachments], entity.[Id], entity.[Key], entity.[ProjectId], entity.[TypeId], entity.[AuthorId], entity.[ParentId], entity.[PerformerId],
													entity.[PerformerRoleId], entity.[Priority], entity.[Status], entity.[Title], entity.[Description], entity.[SprintId], entity.[Updated], entity.[Estimated], entity.[TimeLeft], entity.[TimeSpent],
													entity.[HasLinks], entity.[HasAttributes], entity.[Timestamp], entity.[StartDate], entity.[EndDate], entity.[DueDate], entity.[ClosedDate], ur.[Id] AS ReadId, entity.[DeleteUserId], entity.[RootProjectId]
													FROM [dbo].[ProjectTasks] entity with(nolock)
													LEFT JOIN [dbo].[UserReads] ur with(nolock) ON ur.[EntityId] = entity.[Id] AND ur.[UserId] = @userId AND ur.[Type] = {(int)EntityTypes.ProjectTask}";

		/// <summary>
		/// Sets HasChildren (whether a subtask that is not closed or failed is left) and the update time.
		/// </summary>
		private static readonly string UpdateChildren = $@"UPDATE [dbo].[ProjectTasks] SET [HasChildren] = CASE WHEN EXISTS (SELECT pt.[Id] FROM [dbo].[ProjectTasks] pt WHERE pt.[ParentId] = [dbo].[ProjectTasks].[Id] AND pt.[State] NOT IN ({(int)ProjectState.Closed}, {(int)ProjectState.Error}, {(int)ProjectState.Error2})) THEN 1 ELSE 0 END,
															[Updated] = GETUTCDATE()";

		public ProjectTaskRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Id 0 inserts (stamped now, the new Id written back); any other Id updates the task's fields.
		/// </summary>
		public ProjectTask Save(ProjectTask item)
		{
			ArgumentNullException.ThrowIfNull(item);

			// Every task field is bound here, but the INSERT and the UPDATE below each use their
			// own subset; State is cast to int for its column.
			var parameters = new
			{
				item.Id,
				item.TypeId,
				item.AuthorId,
				item.ParentId,
				item.PerformerId,
				item.PerformerRoleId,
				item.Priority,
				item.Key,
				item.Status,
				state = (int)item.State,
				item.Title,
				item.Description,
				item.SprintId,
				item.ProjectId,
				item.Timestamp,
				item.Updated,
				item.Estimated,
				item.TimeLeft,
				item.TimeSpent,
				item.HasLinks,
				item.HasAttributes,
				item.HasChildren,
				item.HasAttachments,
				item.StartDate,
				item.EndDate,
				item.Order,
				item.DueDate,
				item.ClosedDate,
				item.RootProjectId
			};

			using var connection = GetConnection();
			if (item.Id == 0)
			{
				// On insert, Timestamp is always the server's UTC time, whatever item.Timestamp
				// holds, while Updated is taken from the item; the new identity comes back through
				// OUTPUT and is written into item.Id.
				item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectTasks] ([HasChildren], [Timestamp], [State], [Order], [Key], [ProjectId], [TypeId], [AuthorId], [ParentId], [PerformerId], [PerformerRoleId], [Priority], [Status], [Title], [Description], [SprintId], [Updated], [Estimated], [TimeLeft], [TimeSpent], [HasAttachments], [HasLinks], [HasAttributes], [StartDate], [EndDate], [DueDate], [ClosedDate], [RootProjectId])
														OUTPUT INSERTED.[Id]
														VALUES (@HasChildren, GETUTCDATE(), @State, @Order, @Key, @ProjectId, @TypeId, @AuthorId, @ParentId, @PerformerId, @PerformerRoleId, @Priority, @Status, @Title, @Description, @SprintId, @Updated, @Estimated, @TimeLeft, @TimeSpent, @HasAttachments, @HasLinks, @HasAttributes, @StartDate, @EndDate, @DueDate, @ClosedDate, @RootProjectId)", parameters);
			}
			else
			{
				// State, Order, AuthorId, Timestamp, HasChildren, HasLinks and HasAttributes are
				// left out of this UPDATE, so changing them on the item and calling Save keeps the
				// stored values; State, Order and the flags have their own methods in this class.
				// Updated is stamped by the server.
				connection.Execute(@"UPDATE [dbo].[ProjectTasks] SET [Key] = @Key, [ProjectId] = @ProjectId, [TypeId] = @TypeId, [Description] = @Description, [ParentId] = @ParentId, [PerformerRoleId] = @PerformerRoleId, [PerformerId] = @PerformerId,
									[Status] = @Status, [Priority] = @Priority, [Title] = @Title, [SprintId] = @SprintId, [Updated] = GETUTCDATE(), [Estimated] = @Estimated, [TimeLeft] = @TimeLeft, [TimeSpent] = @TimeSpent,
									[HasAttachments] = @HasAttachments, [StartDate] = @StartDate, [EndDate] = @EndDate, [DueDate] = @DueDate, [ClosedDate] = @ClosedDate, [RootProjectId] = @RootProjectId
									WHERE [Id] = @Id", parameters);
			}

			return item;
		}

		/// <summary>
		/// Sets the tasks' state and their open subtasks' (Closed2, Open2 or Error2); closing or failing a task also
		/// refreshes its parent's HasChildren; Default brings back the subtasks in a derived state.
		/// </summary>
		public void UpdateState(ICollection<long> ids, ProjectState projectState, long? userId)
		{
			// An empty id list returns before any SQL runs.
			if (!ids.FastAny())
			{
				return;
			}

			// The tasks themselves get @state, then their direct subtasks get @state2, except
			// subtasks already in Closed or Error, which keep that state. Only one level of
			// subtasks is touched, and DeleteUserId takes the given userId (NULL when none) on
			// both levels.
			var idsQuery = $@"UPDATE [dbo].[ProjectTasks] SET [State] = @state, [Updated] = GETDATE(), [DeleteUserId] = @userId WHERE [Id] IN (SELECT [Id] FROM @Ids);
							UPDATE [dbo].[ProjectTasks] SET [State] = @state2, [Updated] = GETDATE(), [DeleteUserId] = @userId WHERE [ParentId] IN (SELECT [Id] FROM @Ids) AND [State] NOT IN ({(int)ProjectState.Closed}, {(int)ProjectState.Error});";
			// Recomputes HasChildren of each task's parent, because a task that stops being open
			// can leave its parent with no open subtask; tasks without a parent add nothing to the
			// IN list.
			var updateHasChildrenQuery = $@"{UpdateChildren} WHERE [Id] IN (SELECT pt1.[ParentId] FROM [dbo].[ProjectTasks] pt1 WHERE pt1.[Id] IN (SELECT [Id] FROM @Ids) AND pt1.[ParentId] IS NOT NULL);";
			// The subtask state for any projectState the switch does not name; Closed uses it as
			// well.
			var defaultState = ProjectState.Closed2;
			switch (projectState)
			{
				// Closing gives subtasks Closed2 and refreshes the parents. Example: closing task
				// 7 whose subtasks are in Default and Error turns the first into Closed2, leaves
				// the second in Error, and then recounts HasChildren of 7's parent.
				case ProjectState.Closed:
					idsQuery += updateHasChildrenQuery;
					break;
				// Opening moves the open subtasks to Open2; on this path the parents' HasChildren
				// is not refreshed.
				case ProjectState.Open:
				case ProjectState.Open2:
					defaultState = ProjectState.Open2;
					break;
				// Failing gives subtasks Error2 and refreshes the parents, as closing does.
				case ProjectState.Error:
					defaultState = ProjectState.Error2;
					idsQuery += updateHasChildrenQuery;
					break;
				// Restoring replaces the whole batch. DeleteUserId is left as it is on the tasks
				// themselves but is cleared on subtasks. A subtask returns to Default only when it
				// is in Closed2, Open2, Error or Error2, so a subtask in Closed stays closed.
				// @state2 is still bound but not used.
				case ProjectState.Default:
					idsQuery = $@"UPDATE [dbo].[ProjectTasks] SET [State] = @state, [Updated] = GETDATE() WHERE [Id] IN (SELECT [Id] FROM @Ids);
								UPDATE [dbo].[ProjectTasks] SET [State] = @state, [Updated] = GETDATE(), [DeleteUserId] = NULL WHERE [ParentId] IN (SELECT [Id] FROM @Ids) AND [State] IN ({(int)ProjectState.Closed2}, {(int)ProjectState.Open2}, {(int)ProjectState.Error}, {(int)ProjectState.Error2});" + updateHasChildrenQuery;
					break;
			}

			using var connection = GetConnection();
			// state2 carries the subtask state chosen above; Ids goes in as a table-valued
			// parameter.
			connection.Execute(idsQuery, new { state = (int)projectState, state2 = (int)defaultState, userId, Ids = ids.ToLongIds(x => x) });
		}

		/// <summary>
		/// Gives the tasks of the old types the new one; each changed task with its old type.
		/// </summary>
		public List<(long oldStatusId, long newStatusId)> UpdateType(ICollection<long> oldTypeIds, long newTypeId)
		{
			// With no old types, an empty list comes back without a query.
			if (!oldTypeIds.FastAny())
			{
				return new List<(long id, long oldTypeId)>();
			}

			using var connection = GetConnection();
			// OUTPUT reads each row after (INSERTED) and before (DELETED) the change, so this one
			// statement both updates the tasks and reports each task id with the type it had.
			return connection.Query<(long id, long oldTypeId)>(@"UPDATE [dbo].[ProjectTasks] SET [TypeId] = @newTypeId, [Updated] = GETUTCDATE()
																OUTPUT INSERTED.[Id], DELETED.[TypeId] AS [OldTypeId]
																WHERE [TypeId] IN (SELECT [Id] FROM @OldTypeIds)", new { newTypeId, OldTypeIds = oldTypeIds.ToLongIds(x => x) }).ToList();
		}

		/// <summary>
		/// Moves the tasks of one status to another; the ids of the changed tasks.
		/// </summary>
		public List<long> UpdateStatus(long oldStatusId, long? newStatusId)
		{
			using var connection = GetConnection();
			// A null newStatusId clears the status of every task that had oldStatusId, across all
			// projects; OUTPUT returns the ids of the changed tasks.
			return connection.Query<long>(@"UPDATE [dbo].[ProjectTasks] SET [Status] = @newStatusId, [Updated] = GETUTCDATE() OUTPUT INSERTED.[Id] WHERE [Status] = @oldStatusId",
				new { oldStatusId, newStatusId }).ToList();
		}

		/// <summary>
		/// Gives the tasks of the old status, project and sprint (at least one of them) the new status.
		/// </summary>
		public List<long> UpdateStatus(long? oldStatusId, long newStatusId, long? projectId, long? sprintId)
		{
			// Each filter that is given adds one AND condition; a null filter is left out.
			var condition = new List<string>();
			if (oldStatusId != null)
			{
				condition.Add(@"[Status] = @oldStatusId");
			}

			if (projectId != null)
			{
				condition.Add(@"[ProjectId] = @projectId");
			}

			if (sprintId != null)
			{
				condition.Add(@"[SprintId] = @sprintId");
			}

			// With no filter the UPDATE would reach every task, so the call is refused with an
			// ArgumentException instead.
			if (!condition.FastAny())
			{
				throw new ArgumentException("UpdateStatus: требуется хотя бы один фильтр (oldStatusId/projectId/sprintId).");
			}

			using var connection = GetConnection();
			// Example: oldStatusId null, projectId 4 and sprintId 9 set newStatusId on every task
			// of project 4 in sprint 9, whatever status it had.
			return connection.Query<long>($@"UPDATE [dbo].[ProjectTasks] SET [Status] = @newStatusId, [Updated] = GETUTCDATE() OUTPUT INSERTED.[Id] {SqlHelper.GetWhere(condition)}",
				new { oldStatusId, newStatusId, projectId, sprintId }).ToList();
		}

		/// <summary>
		/// Hands the user's tasks and performer rows in the projects to the new user, or (without one) clears the
		/// tasks' performer and drops the rows.
		/// </summary>
		public void ResetUser(ICollection<long> projectIds, long oldUserId, long? newUserId = default)
		{
			// With no projects nothing changes.
			if (!projectIds.FastAny())
			{
				return;
			}

			// Without a new user, the user's performer rows in those projects are deleted; with
			// one, they are handed to the new user.
			var query = newUserId == null
				? @"DELETE FROM [dbo].[ProjectTaskUserPerformer] WHERE [UserId] = @oldUserId AND [ProjectId] IN (SELECT [Id] FROM @ProjectIds);"
				: @"UPDATE [dbo].[ProjectTaskUserPerformer] SET [UserId] = @newUserId WHERE [UserId] = @oldUserId AND [ProjectId] IN (SELECT [Id] FROM @ProjectIds);";
			// The tasks' own PerformerId column is rewritten first, in the same batch; with
			// newUserId null it becomes NULL. Example: oldUserId 5 and newUserId 8 over projects
			// {1,2} move every PerformerId 5 there to 8 and every performer row of user 5 there to
			// user 8.
			query = @"UPDATE [dbo].[ProjectTasks] SET [PerformerId] = @newUserId WHERE [PerformerId] = @oldUserId AND [ProjectId] IN (SELECT [Id] FROM @ProjectIds);" + query;
			using var connection = GetConnection();
			connection.Execute(query, new { oldUserId, newUserId, ProjectIds = projectIds.ToLongIds(x => x) });
		}

		public void ResetRole(ICollection<long> projectIds, ICollection<long> roleIds, long? newId = default)
		{
			// Both lists are needed; if either is empty, every task stays as it is.
			if (!projectIds.FastAny() || !roleIds.FastAny())
			{
				return;
			}

			using var connection = GetConnection();
			// Leaving newId at its default of null clears PerformerRoleId on the matching tasks.
			connection.Execute(@"UPDATE [dbo].[ProjectTasks] SET [PerformerRoleId] = @newId WHERE [PerformerRoleId] IN (SELECT [Id] FROM @RoleIds) AND [ProjectId] IN (SELECT [Id] FROM @ProjectIds)",
				new { newId, RoleIds = roleIds.ToLongIds(x => x), ProjectIds = projectIds.ToLongIds(x => x) });
		}

		/// <summary>
		/// The next tasks after the id whose description links a file through the stream route.
		/// </summary>
		public List<ProjectTask> GetBatchWithFileStreamLinks(long lastId, int batchSize)
		{
			// Keyset paging: pass 0 first and then the largest Id of the previous batch. Rows are
			// ordered by Id and only larger ids qualify, so the batches never overlap, and an
			// empty list means there are no more. Only Id, ProjectId, Description and
			// HasAttachments are read; the other fields keep their defaults.
			using var connection = GetConnection();
			return connection.Query<ProjectTask>(@"SELECT TOP (@BatchSize) [Id], [ProjectId], [Description], [HasAttachments] FROM [dbo].[ProjectTasks] with(nolock)
													WHERE [Id] > @LastId AND [Description] IS NOT NULL AND [Description] LIKE '%/api/v1/files/stream?id=%'
													ORDER BY [Id]", new { LastId = lastId, BatchSize = batchSize }).ToList();
		}

		/// <summary>
		/// Replaces the description only while it is still the old one; the number of rows changed.
		/// </summary>
		public int UpdateDescription(long taskId, string newDescription, bool hasAttachments, string oldDescription)
		{
			// The old description in the WHERE acts as an optimistic check. If the text changed
			// after it was read, nothing is written and 0 comes back, so the caller can read again
			// and retry. A null oldDescription never matches = and always gives 0.
			using var connection = GetConnection();
			return connection.Execute(@"UPDATE [dbo].[ProjectTasks] SET [Description] = @NewDescription, [HasAttachments] = @HasAttachments, [Updated] = GETUTCDATE()
										WHERE [Id] = @Id AND [Description] = @OldDescription", new { Id = taskId, NewDescription = newDescription, HasAttachments = hasAttachments, OldDescription = oldDescription });
		}

		public void Touch(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}

			using var connection = GetConnection();
			// Duplicate ids are dropped before the table-valued parameter is built; only Updated
			// changes.
			connection.Execute(@"UPDATE [dbo].[ProjectTasks] SET [Updated] = GETUTCDATE() WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.Distinct().ToLongIds(x => x) });
		}

		public void UpdateHasAttachment(long id, bool has)
		{
			using var connection = GetConnection();
			connection.Execute(@"UPDATE [dbo].[ProjectTasks] SET [HasAttachments] = @HasAttachments, [Updated] = GETUTCDATE() WHERE [Id] = @Id", new { Id = id, HasAttachments = has });
		}

		/// <summary>
		/// The ids are the tasks whose own flag is recomputed, usually parents. Each gets
		/// HasChildren 1 while it has a subtask outside Closed, Error and Error2, and 0 otherwise.
		/// </summary>
		public void UpdateHasChildren(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}

			using var connection = GetConnection();
			connection.Execute($@"{UpdateChildren} WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) });
		}

		public void UpdateHasLink(long id, bool has)
		{
			using var connection = GetConnection();
			connection.Execute(@"UPDATE [dbo].[ProjectTasks] SET [HasLinks] = @HasLinks, [Updated] = GETUTCDATE() WHERE [Id] = @Id", new { Id = id, HasLinks = has });
		}

		public void UpdateHasAttribute(long id, bool has)
		{
			using var connection = GetConnection();
			connection.Execute(@"UPDATE [dbo].[ProjectTasks] SET [HasAttributes] = @HasAttributes, [Updated] = GETUTCDATE() WHERE [Id] = @Id", new { Id = id, HasAttributes = has });
		}

		/// <summary>
		/// Moves the sprint's tasks, with their activities and links, to the project.
		/// </summary>
		public void UpdateProject(long sprintId, long projectId)
		{
			using var connection = GetConnection();
			// Each statement finds the tasks by SprintId, which none of them changes, so
			// activities, both link directions and the tasks all move to the same project. A link
			// between two tasks of the sprint is matched by both link statements and gets the same
			// value twice.
			connection.Execute(@"UPDATE [dbo].[ProjectTaskActivities] SET [ProjectId] = @projectId WHERE [TaskId] IN (SELECT [Id] FROM [dbo].[ProjectTasks] WHERE [SprintId] = @sprintId);
								UPDATE [dbo].[ProjectTaskLinks] SET [ProjectId] = @projectId WHERE [FromId] IN (SELECT [Id] FROM [dbo].[ProjectTasks] WHERE [SprintId] = @sprintId);
								UPDATE [dbo].[ProjectTaskLinks] SET [ProjectId] = @projectId WHERE [ToId] IN (SELECT [Id] FROM [dbo].[ProjectTasks] WHERE [SprintId] = @sprintId);
								UPDATE [dbo].[ProjectTasks] SET [ProjectId] = @projectId, [Updated] = GETUTCDATE() WHERE [SprintId] = @sprintId;", new { sprintId, projectId });
		}

		public async Task<IEnumerable<ProjectTask>> GetAsync(GetProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			var p = PrepareSelect(request, out var query);
			using var connection = GetConnection();
			// QueryAsync buffers rows by default, so the result stays readable after the
			// connection is disposed on return.
			return await connection.QueryAsync<ProjectTask>(query, p).ConfigureAwait(false);
		}

		public IEnumerable<ProjectTask> GetByRequest(GetProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			var p = PrepareSelect(request, out var query);
			using var connection = GetConnection();
			// ToList runs the query before the connection is disposed.
			return connection.Query<ProjectTask>(query, p).ToList();
		}

		/// <summary>
		/// The task query of the request: its conditions, the group, subgroup and sort columns in their directions,
		/// then project, order and id; with or without the description; HasChildren counted over the same conditions
		/// when asked; the page when given.
		/// </summary>
		private static DynamicParameters PrepareSelect(GetProjectTaskRequest request, out string query)
		{
			// The raw condition list is kept because the child check below reuses it.
			var conditions = GetCondition(request, out var p);
			var condition = SqlHelper.GetWhere(conditions);
			// Holds the one extra join that a group or sort column from another table needs; each
			// assignment replaces the previous one.
			var join = string.Empty;
			var orderByFields = new List<string>();
			const string performerTaskUserJoin = @"LEFT JOIN [dbo].[ProjectTaskUserPerformer] ptup with(nolock) ON ptup.[TaskId] = entity.[Id]";

			// Maps a group name to its column; performer also sets the join to
			// ProjectTaskUserPerformer, where that column lives. An unknown name gives an empty
			// string and adds no ordering.
			string GroupField(string groupBy)
			{
				switch (groupBy)
				{
					case "type":
						return "entity.[TypeId]";
					case "priority":
						return "entity.[Priority]";
					case "status":
						return "entity.[Status]";
					case "performer":
						join = performerTaskUserJoin;
						return "ptup.[UserId]";
					default:
						return string.Empty;
				}
			}

			// The order is group, then subgroup, then sort, then the fixed tail, so the rows of
			// one group stay together and are sorted within it. Example: GroupBy status and SortBy
			// priority give ORDER BY entity.[Status], entity.[Priority], entity.[ProjectId],
			// entity.[Order], entity.[Id], each with its own direction.
			if (!string.IsNullOrEmpty(request.GroupBy))
			{
				var groupFieldName = GroupField(request.GroupBy);
				if (!string.IsNullOrEmpty(groupFieldName))
				{
					// GroupOrderField becomes text through ToString, and GetSortDirection turns
					// that text into a direction.
					orderByFields.Add($"{groupFieldName} {GetSortDirection(request.GroupOrderField.ToString())}");
				}
			}

			if (!string.IsNullOrEmpty(request.SubGroupBy))
			{
				var groupFieldName = GroupField(request.SubGroupBy);
				if (!string.IsNullOrEmpty(groupFieldName))
				{
					orderByFields.Add($"{groupFieldName} {GetSortDirection(request.SubGroupField.ToString())}");
				}
			}

			if (!string.IsNullOrEmpty(request.SortBy))
			{
				var sortFieldName = string.Empty;
				// An unknown sort name leaves sortFieldName empty and adds nothing. Sorting by tag
				// or performer uses a LEFT JOIN, so a task with several labels or performers comes
				// back once for each joined row.
				switch (request.SortBy)
				{
					case "type":
						sortFieldName = "entity.[TypeId]";
						break;
					case "priority":
						sortFieldName = "entity.[Priority]";
						break;
					case "tag":
						sortFieldName = "ptl.[LabelId]";
						join = $@"LEFT JOIN [dbo].[ProjectTaskLabelLinks] ptl with(nolock) ON ptl.[EntityId] = entity.[Id] AND ptl.[EntityType] = {(int)EntityTypes.ProjectTask}";
						break;
					case "performer":
						sortFieldName = "ptup.[UserId]";
						join = performerTaskUserJoin;
						break;
				}

				if (!string.IsNullOrEmpty(sortFieldName))
				{
					orderByFields.Add($"{sortFieldName} {GetSortDirection(request.SortOrderField.ToString())}");
				}
			}

			// This tail is always added, so ORDER BY is never empty and the OFFSET below stays
			// valid; the trailing Id makes the order total, which keeps pages stable.
			orderByFields.Add(@"entity.[ProjectId], entity.[Order] ,  entity.[Id]  ");

			var selectString = Select;
			if (!request.IncludeDescription)
			{
				// This relies on the exact text " entity.[Description]," inside Select; if the
				// spacing of Select changes, the column is no longer dropped.
				selectString = selectString.Replace(" entity.[Description],", string.Empty);
			}

			if (request.IncludeHasChildrenExecute == true)
			{
				// The child check repeats the request's conditions over alias c, so HasChildren
				// tells whether a subtask exists that would pass the same filters. Example: with
				// entity.[State] = @State and a sprint list, a child counts only when it is in
				// that state and in one of those sprints.
				var childConditions = conditions.Select(x => x.Replace("entity.", "c.")).ToList();
				childConditions.Add(@"c.[ParentId] = entity.[Id]");
				selectString = selectString.Replace("entity.[HasChildren]",
					$@"CASE WHEN EXISTS (SELECT 1 FROM [dbo].[ProjectTasks] c {SqlHelper.GetWhere(childConditions)}) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END AS [HasChildren]");
			}

			var page = string.Empty;
			// Paging is added when either value is positive. Example: Size 20 with no Offset gives
			// OFFSET 0 ROWS FETCH NEXT 20 ROWS ONLY; Offset 40 with no Size gives OFFSET 40 ROWS
			// and returns every row after the first 40.
			if (request.Size is > 0 || request.Offset is > 0)
			{
				p.Add("@Offset", request.Offset is > 0 ? request.Offset.Value : 0L);
				page = @" OFFSET @Offset ROWS";
				if (request.Size is > 0)
				{
					p.Add("@Size", request.Size.Value);
					page += @" FETCH NEXT @Size ROWS ONLY";
				}
			}

			var orderBy = string.Join(",", orderByFields);
			// The join sits between the select list and the WHERE; an empty join or condition
			// leaves only spaces.
			query = $@"{selectString} {join} {condition} ORDER BY {orderBy}{page}";
			return p;
		}

		/// <summary>
		/// The direction given as text (the given sort text or DESC), else none.
		/// </summary>
		private static string GetSortDirection(string direction)
		{
			// The text is trimmed and compared ignoring case, and only DESC yields a direction.
			// Every other text, null included, returns empty, so the column sorts in SQL Server's
			// default ascending order.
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
		/// Per sprint: the tasks of the request, those the user read and those the user performs.
		/// </summary>
		public List<ProjectCounters> GetCounters(GetProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			// Uses the same conditions as the task list, so the totals match what GetByRequest
			// returns without paging.
			var condition = SqlHelper.GetWhere(GetCondition(request, out var p));
			// COUNT(*) counts every task in the sprint, while COUNT of a column skips NULLs.
			// entity2 is non-null only for tasks the user performs, and ur is joined on entity2,
			// so ReadCount counts tasks the user both performs and has read. Example: 10 tasks, 3
			// performed by the user and 2 of those read, give 10, 2 and 3. Tasks without a sprint
			// form one row with a NULL Id.
			var query = $@"SELECT entity.[SprintId] AS Id, COUNT(*) AS TotalCount, COUNT(ur.[Id]) AS ReadCount, COUNT(entity2.[Id]) AS PerformerCount
						FROM [dbo].[ProjectTasks] entity with(nolock)
						LEFT JOIN [dbo].[ProjectTasks] entity2 with(nolock) ON entity2.[Id] = entity.[Id]
							AND EXISTS (SELECT ptup.[TaskId] FROM [dbo].[ProjectTaskUserPerformer] ptup with(nolock) WHERE ptup.[TaskId] = entity2.[Id] AND ptup.[UserId] = @userId)
						LEFT JOIN [dbo].[UserReads] ur with(nolock) ON ur.[EntityId] = entity2.[Id] AND ur.[Type] = {(int)EntityTypes.ProjectTask} AND ur.[UserId] = @userId
						{condition} GROUP BY entity.[SprintId]";
			using var connection = GetConnection();
			return connection.Query<ProjectCounters>(query, p).ToList();
		}

		/// <summary>
		/// The conditions of the request over the alias entity, with their parameters (@userId always: the user's,
		/// else -1).
		/// </summary>
		private static List<string> GetCondition(GetProjectTaskRequest request, out DynamicParameters p)
		{
			// The local In closes over both condition and parameters, so each call adds one
			// condition together with its table-valued parameter. p is assigned before any call,
			// so the out value is set even when nothing is added.
			var condition = new List<string>();
			var parameters = new DynamicParameters();
			p = parameters;
			void In(ICollection<long> values, string name, string sql)
			{
				parameters.Add(name, values.ToLongIds(x => x));
				condition.Add(sql);
			}

			if (request.Ids.FastAny())
			{
				In(request.Ids, "@Ids", @"entity.[Id] IN (SELECT [Id] FROM @Ids)");
			}

			if (request.ProjectIds.FastAny())
			{
				// A project id matches the tasks of that project and also the tasks whose
				// RootProjectId is that project.
				In(request.ProjectIds, "@ProjectIds", @"(entity.[ProjectId] IN (SELECT [Id] FROM @ProjectIds) OR entity.[RootProjectId] IN (SELECT [Id] FROM @ProjectIds))");
			}

			if (request.SprintIds.FastAny())
			{
				In(request.SprintIds, "@SprintIds", @"entity.[SprintId] IN (SELECT [Id] FROM @SprintIds)");
			}

			// An explicit parent wins. Excluding subtasks applies only when no parent is given,
			// and it keeps top-level tasks only.
			if (request.ParentId != null)
			{
				condition.Add(@"entity.[ParentId] = @parentId");
				p.Add("@parentId", request.ParentId);
			}
			else if (request.Exclude.HasFlag(ItemsExcludeFilter.Subtasks))
			{
				condition.Add(@"entity.[ParentId] IS NULL");
			}

			if (request.AuthorIds.FastAny())
			{
				In(request.AuthorIds, "@AuthorIds", @"entity.[AuthorId] IN (SELECT [Id] FROM @AuthorIds)");
			}

			if (request.TypeIds.FastAny())
			{
				In(request.TypeIds, "@TypeIds", @"entity.[TypeId] IN (SELECT [Id] FROM @TypeIds)");
			}

			if (request.Priorities.FastAny())
			{
				// Priorities, statuses and states are cast to long so they fit the same
				// table-valued form as the ids.
				In(request.Priorities.Select(x => (long)x).ToList(), "@Priorities", @"entity.[Priority] IN (SELECT [Id] FROM @Priorities)");
			}

			if (request.Statuses.FastAny())
			{
				In(request.Statuses.Select(x => (long)x).ToList(), "@Statuses", @"entity.[Status] IN (SELECT [Id] FROM @Statuses)");
			}

			// When no states are listed, only Default tasks are returned, unless NotCheckState
			// turns the state check off.
			if (request.States.FastAny())
			{
				In(request.States.Select(x => (long)x).ToList(), "@States", @"entity.[State] IN (SELECT [Id] FROM @States)");
			}
			else if (!request.NotCheckState)
			{
				p.Add("@State", (int)ProjectState.Default);
				condition.Add(@"entity.[State] = @State");
			}

			// Every date bound here is a lower one: tasks on or after the given value pass, and a
			// task whose date is NULL fails.
			if (request.StartDate != null)
			{
				p.Add("@StartDate", request.StartDate);
				condition.Add(@"entity.[StartDate] >= @StartDate");
			}

			if (request.EndDate != null)
			{
				p.Add("@EndDate", request.EndDate);
				condition.Add(@"entity.[EndDate] >= @EndDate");
			}

			if (request.DueDate != null)
			{
				p.Add("@DueDate", request.DueDate);
				condition.Add(@"entity.[DueDate] >= @DueDate");
			}

			if (request.Updated != null)
			{
				p.Add("@Updated", request.Updated);
				condition.Add(@"entity.[Updated] >= @Updated");
			}

			// The free-form filters come after the fixed ones; their parameters are named
			// filterValueN, so they do not clash with the names used here.
			FillFilterConditions(request, condition, p);

			if (request.LabelIds.FastAny())
			{
				// Duplicates are removed first so that the HAVING count matches the number of
				// different labels. Example: {3,5,5} becomes {3,5}; with MatchAllLabels a task
				// needs both 3 and 5, and without it either one is enough.
				var labelIds = request.LabelIds.Distinct().ToList();
				p.Add("@TaskEntityType", (int)EntityTypes.ProjectTask);
				p.Add("@LabelIds", labelIds.ToLongIds(x => x));
				var labelQuery = @"SELECT ptll.[EntityId] FROM [dbo].[ProjectTaskLabelLinks] ptll WHERE ptll.[EntityType] = @TaskEntityType AND ptll.[LabelId] IN (SELECT [Id] FROM @LabelIds)";
				if (request.MatchAllLabels)
				{
					p.Add("@LabelCount", labelIds.Count);
					labelQuery += @" GROUP BY ptll.[EntityId] HAVING COUNT(DISTINCT ptll.[LabelId]) = @LabelCount";
				}

				condition.Add($"entity.[Id] IN ({labelQuery})");
			}

			// A task counts as unassigned only when it has no performer row and no performer role.
			const string notAssigned = @"(NOT EXISTS (SELECT 1 FROM [dbo].[ProjectTaskUserPerformer] ptup WHERE ptup.[TaskId] = entity.[Id]) AND entity.[PerformerRoleId] IS NULL)";
			if (request.PerformerIds.FastAny())
			{
				// With NotAssigned as well, both tests are ORed inside one parenthesised
				// condition: tasks of the listed performers, or tasks with nobody assigned.
				var performerAssignmentFilter = request.NotAssigned ? notAssigned + " OR " : string.Empty;
				In(request.PerformerIds, "@PerformerIds", $@"({performerAssignmentFilter}entity.[Id] IN (SELECT ptup.[TaskId] FROM [dbo].[ProjectTaskUserPerformer] ptup WHERE ptup.[UserId] IN (SELECT [Id] FROM @PerformerIds)))");
			}
			else if (request.NotAssigned)
			{
				condition.Add(notAssigned);
			}

			if (!string.IsNullOrWhiteSpace(request.Like))
			{
				// The text is wrapped in % for a contains match; any % or _ the caller typed keeps
				// its LIKE meaning.
				p.Add("@like", $"%{request.Like}%");
				condition.Add(@"(entity.[Title] LIKE @like OR entity.[Description] LIKE @like OR entity.[Key] LIKE @like)");
			}

			// This is bound every time because Select and GetCounters reference @userId; when
			// there is no user, -1 is bound.
			p.Add("@userId", request.User != null ? request.User.Id : -1);

			if (request.Tags.FastAny())
			{
				// Tags match like LabelIds without MatchAllLabels: any one of the listed labels is
				// enough.
				In(request.Tags, "@Tags", $@"entity.[Id] IN (SELECT ptll.[EntityId] FROM [dbo].[ProjectTaskLabelLinks] ptll WHERE ptll.[EntityType] = {(int)EntityTypes.ProjectTask} AND ptll.[LabelId] IN (SELECT [Id] FROM @Tags))");
			}

			// Only an explicit false hides tasks, while null and true leave them in. A task is
			// hidden when its status row has type 5 and is not deleted.
			if (request.IncludeClosed == false)
			{
				condition.Add(@"NOT EXISTS (SELECT 1 FROM [dbo].[ProjectStatuses] ps WHERE ps.[Id] = entity.[Status] AND ps.[Type] = 5 AND ps.[IsDeleted] = 0)");
			}

			return condition;
		}

		/// <summary>
		/// The request's extra filters (by field, label or attribute), joined by its logic.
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
				// The index grows for every filter, including filters later dropped, so each
				// filter's parameter name is unique: filterValue0, filterValue1 and so on.
				var parameterName = string.Format(CultureInfo.InvariantCulture, "filterValue{0}", filterIndex++);
				// Field names are matched after ToLowerInvariantLocal. Any name that starts with
				// attribute, such as attribute42, goes to GetAttributeCondition, and an unknown
				// name gives an empty string.
				var filterCondition = fieldName switch
				{
					"tag" or "tags" or "label" or "labelid" or "labelids" => GetLabelCondition(additionalTaskFilter, p, parameterName),
					var value when value.StartsWith("attribute", StringComparison.Ordinal) => GetAttributeCondition(additionalTaskFilter, p, parameterName),
					"id" => GetFieldCondition(additionalTaskFilter, "entity.[Id]", TaskFilterValueKind.Number, p, parameterName),
					"typeid" => GetFieldCondition(additionalTaskFilter, "entity.[TypeId]", TaskFilterValueKind.Number, p, parameterName),
					"authorid" => GetFieldCondition(additionalTaskFilter, "entity.[AuthorId]", TaskFilterValueKind.Number, p, parameterName),
					"parentid" => GetFieldCondition(additionalTaskFilter, "entity.[ParentId]", TaskFilterValueKind.Number, p, parameterName),
					"priority" => GetFieldCondition(additionalTaskFilter, "entity.[Priority]", TaskFilterValueKind.Number, p, parameterName),
					"order" => GetFieldCondition(additionalTaskFilter, "entity.[Order]", TaskFilterValueKind.Number, p, parameterName),
					"status" => GetFieldCondition(additionalTaskFilter, "entity.[Status]", TaskFilterValueKind.Number, p, parameterName),
					"state" => GetFieldCondition(additionalTaskFilter, "entity.[State]", TaskFilterValueKind.Number, p, parameterName),
					"key" => GetFieldCondition(additionalTaskFilter, "entity.[Key]", TaskFilterValueKind.Text, p, parameterName),
					"title" => GetFieldCondition(additionalTaskFilter, "entity.[Title]", TaskFilterValueKind.Text, p, parameterName),
					"description" => GetFieldCondition(additionalTaskFilter, "entity.[Description]", TaskFilterValueKind.Text, p, parameterName),
					"sprintid" => GetFieldCondition(additionalTaskFilter, "entity.[SprintId]", TaskFilterValueKind.Number, p, parameterName),
					"projectid" => GetFieldCondition(additionalTaskFilter, "entity.[ProjectId]", TaskFilterValueKind.Number, p, parameterName),
					"timestamp" => GetFieldCondition(additionalTaskFilter, "entity.[Timestamp]", TaskFilterValueKind.Date, p, parameterName),
					"updated" => GetFieldCondition(additionalTaskFilter, "entity.[Updated]", TaskFilterValueKind.Date, p, parameterName),
					"startdate" => GetFieldCondition(additionalTaskFilter, "entity.[StartDate]", TaskFilterValueKind.Date, p, parameterName),
					"enddate" => GetFieldCondition(additionalTaskFilter, "entity.[EndDate]", TaskFilterValueKind.Date, p, parameterName),
					"duedate" => GetFieldCondition(additionalTaskFilter, "entity.[DueDate]", TaskFilterValueKind.Date, p, parameterName),
					"estimated" => GetFieldCondition(additionalTaskFilter, "entity.[Estimated]", TaskFilterValueKind.Number, p, parameterName),
					"timeleft" => GetFieldCondition(additionalTaskFilter, "entity.[TimeLeft]", TaskFilterValueKind.Number, p, parameterName),
					"timespent" => GetFieldCondition(additionalTaskFilter, "entity.[TimeSpent]", TaskFilterValueKind.Number, p, parameterName),
					"haslinks" => GetFieldCondition(additionalTaskFilter, "entity.[HasLinks]", TaskFilterValueKind.Bool, p, parameterName),
					"hasattributes" => GetFieldCondition(additionalTaskFilter, "entity.[HasAttributes]", TaskFilterValueKind.Bool, p, parameterName),
					"hasattachments" => GetFieldCondition(additionalTaskFilter, "entity.[HasAttachments]", TaskFilterValueKind.Bool, p, parameterName),
					"haschildren" => GetFieldCondition(additionalTaskFilter, "entity.[HasChildren]", TaskFilterValueKind.Bool, p, parameterName),
					"readid" => GetFieldCondition(additionalTaskFilter, "entity.[ReadId]", TaskFilterValueKind.Number, p, parameterName),
					"deleteuserid" => GetFieldCondition(additionalTaskFilter, "entity.[DeleteUserId]", TaskFilterValueKind.Number, p, parameterName),
					"performerid" => GetFieldCondition(additionalTaskFilter, "entity.[PerformerId]", TaskFilterValueKind.Number, p, parameterName),
					"performerroleid" => GetFieldCondition(additionalTaskFilter, "entity.[PerformerRoleId]", TaskFilterValueKind.Number, p, parameterName),
					_ => string.Empty
				};
				// An unknown field or an unsupported comparison is dropped instead of failing the
				// query.
				if (string.IsNullOrEmpty(filterCondition))
				{
					continue;
				}

				// Negate wraps the finished condition, so a negated IsEmpty becomes NOT (field IS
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

			// A single filter needs no grouping.
			if (filterConditions.Count == 1)
			{
				condition.Add(filterConditions[0]);
				return;
			}

			// Several filters are put in parentheses before being joined, so an OR stays inside
			// and cannot loosen the outer AND list. Example: two filters with Or logic give (a OR
			// b) as one condition. Any logic other than Or joins them with AND.
			var compositionOperator = request.FiltersLogic == TaskFilterLogic.Or ? " OR " : " AND ";
			condition.Add("(" + string.Join(compositionOperator, filterConditions) + ")");
		}

		/// <summary>
		/// The field compared with the filter's value (as a parameter); empty for no comparison.
		/// </summary>
		private static string GetFieldCondition(AdditionalTaskFilter additionalTaskFilter, string field, TaskFilterValueKind valueKind, DynamicParameters p, string parameterName)
		{
			string sqlOperator;
			// IsEmpty and IsNotEmpty need no value; for text fields an empty string also counts as
			// empty.
			switch (additionalTaskFilter.Compare)
			{
				case TaskFilterCompare.IsEmpty:
					return valueKind == TaskFilterValueKind.Text ? $"({field} IS NULL OR {field} = '')" : $"{field} IS NULL";
				case TaskFilterCompare.IsNotEmpty:
					return valueKind == TaskFilterValueKind.Text ? $"({field} IS NOT NULL AND {field} <> '')" : $"{field} IS NOT NULL";
				case TaskFilterCompare.NotEqual:
					// IS DISTINCT FROM treats NULL as a value, so a task whose field is NULL
					// counts as not equal to the given value, where <> would leave it out.
					sqlOperator = " IS DISTINCT FROM ";
					break;
				case TaskFilterCompare.Equal:
					sqlOperator = " = ";
					break;
				case TaskFilterCompare.MoreThan:
					sqlOperator = " > ";
					break;
				case TaskFilterCompare.LessThan:
					sqlOperator = " < ";
					break;
				case TaskFilterCompare.MoreOrEqual:
					sqlOperator = " >= ";
					break;
				case TaskFilterCompare.LessOrEqual:
					sqlOperator = " <= ";
					break;
				// Any other comparison, Like among them, gives no condition, and the filter is
				// skipped.
				default:
					return string.Empty;
			}

			// A value that does not convert to the field's kind fails the whole request as
			// BadRequest; it is not skipped.
			if (!TaskFilterValueConverter.TryConvert(additionalTaskFilter.Value, valueKind, out var convertedValue))
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Incorrect filter value for field " + additionalTaskFilter.FieldName);
			}

			p.Add(parameterName, convertedValue);
			// Example: MoreThan on priority with parameter filterValue2 gives entity.[Priority] >
			// @filterValue2.
			return field + sqlOperator + '@' + parameterName;
		}

		/// <summary>
		/// Whether the task has labels, or the one label of the filter's value.
		/// </summary>
		private static string GetLabelCondition(AdditionalTaskFilter additionalTaskFilter, DynamicParameters p, string parameterName)
		{
			// The subquery is correlated on entity.[Id], so EXISTS tests the task of the outer
			// row.
			var labelsSubQuery = $@"SELECT 1 FROM [dbo].[ProjectTaskLabelLinks] ll WHERE ll.[EntityId] = entity.[Id] AND ll.[EntityType] = {(int)EntityTypes.ProjectTask}";
			switch (additionalTaskFilter.Compare)
			{
				case TaskFilterCompare.IsEmpty:
					return "NOT EXISTS (" + labelsSubQuery + ")";
				case TaskFilterCompare.IsNotEmpty:
					return "EXISTS (" + labelsSubQuery + ")";
				// The value is read as a number, a label id. NotEqual means the task does not
				// carry that label at all, so tasks with no labels pass too.
				case TaskFilterCompare.Equal:
				case TaskFilterCompare.NotEqual:
					if (!TaskFilterValueConverter.TryConvert(additionalTaskFilter.Value, TaskFilterValueKind.Number, out var labelIdObj))
					{
						throw new ApiException(ApiStatusCode.BadRequest, "Incorrect filter value for field " + additionalTaskFilter.FieldName);
					}

					p.Add(parameterName, labelIdObj);
					var labelEquals = $"EXISTS ({labelsSubQuery} AND ll.[LabelId] = @{parameterName})";
					return additionalTaskFilter.Compare == TaskFilterCompare.NotEqual ? "NOT " + labelEquals : labelEquals;
				// Other comparisons give no condition.
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Whether the task has a value of the attribute (its id the digits of the field name), or one that compares
		/// with the filter's value.
		/// </summary>
		private static string GetAttributeCondition(AdditionalTaskFilter additionalTaskFilter, DynamicParameters p, string parameterName)
		{
			var valuesSubQuery = @"SELECT 1 FROM [dbo].[ProjectTaskAttributeValues] av WHERE av.[TaskId] = entity.[Id]";
			// The attribute id is all the digits of the field name joined together: attribute42
			// gives 42. A name with no digits leaves the subquery open to any attribute of the
			// task.
			if (long.TryParse(new string(additionalTaskFilter.FieldName.Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var attributeId))
			{
				p.Add(parameterName + "Attribute", attributeId);
				valuesSubQuery += $" AND av.[AttributeId] = @{parameterName}Attribute";
			}

			switch (additionalTaskFilter.Compare)
			{
				case TaskFilterCompare.IsEmpty:
					return "NOT EXISTS (" + valuesSubQuery + ")";
				case TaskFilterCompare.IsNotEmpty:
					return "EXISTS (" + valuesSubQuery + ")";
				// None gives no condition, so the filter is dropped; all comparisons below need a
				// value.
				case TaskFilterCompare.None:
					return string.Empty;
			}

			// From here a value is required, and one that does not convert fails the request as
			// BadRequest.
			if (!TaskFilterValueConverter.TryConvert(additionalTaskFilter.Value, TaskFilterValueKind.Text, out var attributeValue))
			{
				throw new ApiException(ApiStatusCode.BadRequest, "Incorrect filter value for field " + additionalTaskFilter.FieldName);
			}

			// Like matches any value of the attribute that contains the text.
			if (additionalTaskFilter.Compare == TaskFilterCompare.Like)
			{
				p.Add(parameterName, $"%{attributeValue}%");
				return $"EXISTS ({valuesSubQuery} AND av.[Value] LIKE @{parameterName})";
			}

			// Values are compared as text, so MoreThan and LessThan follow string order: '10'
			// sorts before '9'.
			p.Add(parameterName, attributeValue);
			var sqlOperator = additionalTaskFilter.Compare switch
			{
				TaskFilterCompare.Equal => " = ",
				TaskFilterCompare.MoreThan => " > ",
				TaskFilterCompare.LessThan => " < ",
				TaskFilterCompare.MoreOrEqual => " >= ",
				TaskFilterCompare.LessOrEqual => " <= ",
				TaskFilterCompare.NotEqual => " = ",
				_ => string.Empty
			};
			if (string.IsNullOrEmpty(sqlOperator))
			{
				return string.Empty;
			}

			// NotEqual asks that no value of the attribute equal the text, so a task without the
			// attribute also passes.
			if (additionalTaskFilter.Compare == TaskFilterCompare.NotEqual)
			{
				return $"NOT EXISTS ({valuesSubQuery} AND av.[Value] = @{parameterName})";
			}

			return $"EXISTS ({valuesSubQuery} AND av.[Value]{sqlOperator}@{parameterName})";
		}

		public ProjectTask GetById(long id, User user)
		{
			using var connection = GetConnection();
			// No state filter applies here, unlike the list queries, so a task comes back whatever
			// its state; with no user, -1 is bound to @userId.
			return connection.Query<ProjectTask>(Select + @" WHERE entity.[Id] = @id", new { id, userId = user?.Id ?? -1 }).FirstOrDefault();
		}

		public List<ProjectTask> GetByIds(ICollection<long> ids, User user)
		{
			if (!ids.FastAny())
			{
				return new List<ProjectTask>(0);
			}

			using var connection = GetConnection();
			// Ids that match no task are left out, and the result order does not follow the order
			// of ids.
			return connection.Query<ProjectTask>(Select + @" WHERE entity.[Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x), userId = user?.Id ?? -1 }).ToList();
		}

		public List<long> GetProjectIdsByIds(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return new List<long>(0);
			}

			using var connection = GetConnection();
			// DISTINCT gives each project once, even when several of the ids belong to it.
			return connection.Query<long>(@"SELECT DISTINCT entity.[ProjectId] FROM [dbo].[ProjectTasks] entity with(nolock) WHERE entity.[Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) }).ToList();
		}

		/// <summary>
		/// Puts the task at the new order under its (new) parent in the sprint, the tasks from there on one down, and
		/// sets the new parent and state when given; in one transaction.
		/// </summary>
		public void UpdateOrder(UpdateProjectTaskOrderRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			// The statements are collected and sent as one batch inside the transaction below.
			var queries = new List<string>();
			var sets = new List<string> { @"[Order] = @newOrder" };
			var parameters = new DynamicParameters();
			parameters.Add("@id", request.Id);
			parameters.Add("@newOrder", request.NewOrder);
			parameters.Add("@newParentId", request.NewParentId);
			parameters.Add("@parentId", request.ParentId);
			parameters.Add("@sprintId", request.SprintId);
			if (request.State != null)
			{
				parameters.Add("@newState", request.State.Value);
			}

			// The siblings renumbered are those under the parent the task ends up with; when
			// NewParentId equals ParentId, that is the same parent.
			var parentId = request.NewParentId != request.ParentId ? request.NewParentId : request.ParentId;
			if (parentId != null)
			{
				parameters.Add("@orderParentId", parentId.Value);
				// Each sibling in the sprint at or after the new position moves down by one, which
				// opens a gap. Example: siblings at 0, 1, 2, 3 and NewOrder 2 become 0, 1, 3, 4,
				// and the task then takes 2. If the task itself is in that range, it is shifted
				// first and then set.
				queries.Add(@"UPDATE [dbo].[ProjectTasks] SET [Order] = [Order] + 1 WHERE [SprintId] = @sprintId AND [ParentId] = @orderParentId AND [Order] >= @newOrder;");
			}
			else
			{
				// Top-level tasks have a NULL ParentId; = NULL would match nothing, so IS NULL is
				// used.
				queries.Add(@"UPDATE [dbo].[ProjectTasks] SET [Order] = [Order] + 1 WHERE [SprintId] = @sprintId AND [ParentId] IS NULL AND [Order] >= @newOrder;");
			}

			if (request.NewParentId != request.ParentId)
			{
				sets.Add(@"[ParentId] = @newParentId");
			}

			if (request.State != null)
			{
				sets.Add(@"[State] = @newState");
			}

			// Updated is stamped only when the parent or the state changes, not for a reorder
			// alone, and the shifted siblings are not stamped.
			if (request.NewParentId != request.ParentId || request.State != null)
			{
				sets.Add(@"[Updated] = GETUTCDATE()");
			}

			queries.Add(@"UPDATE [dbo].[ProjectTasks] SET " + string.Join(", ", sets) + @" WHERE [Id] = @id;");
			using var connection = GetConnection();
			// BeginTransaction needs an open connection, so it is opened here; the shift and the
			// move then commit or roll back together.
			connection.Open();
			using var tran = connection.BeginTransaction();
			try
			{
				connection.Execute(string.Join(" ", queries), parameters, tran);
				tran.Commit();
			}
			catch
			{
				// The rollback is followed by a rethrow, so the caller still gets the original
				// exception.
				tran.Rollback();
				throw;
			}
		}

		/// <summary>
		/// One past the project's highest task order.
		/// </summary>
		public long GetNextOrder(long projectId)
		{
			using var connection = GetConnection();
			// MAX over no rows is NULL, which reads as 0, so an empty project starts at 1; a
			// highest order of 7 gives 8.
			return connection.ExecuteScalar<long?>(@"SELECT MAX([Order]) FROM [dbo].[ProjectTasks] with(nolock) WHERE [ProjectId] = @projectId", new { projectId }).GetValueOrDefault() + 1;
		}

		/// <summary>
		/// The task of the key, an open one first, the newest first.
		/// </summary>
		public ProjectTask GetByKey(string key, User user)
		{
			using var connection = GetConnection();
			// The CASE ranks Default tasks 1 and all others 0, so with DESC an open task beats any
			// other task with the same key, and among equals the highest Id wins; FETCH NEXT 1
			// keeps a single row.
			return connection.Query<ProjectTask>(Select + $@" WHERE entity.[Key] = @key ORDER BY CASE WHEN entity.[State] = {(int)ProjectState.Default} THEN 1 ELSE 0 END DESC, entity.[Id] DESC OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY",
				new { key, userId = user?.Id ?? -1 }).FirstOrDefault();
		}

		/// <summary>
		/// The task of the key under the root project (the task's own root, else its project's root or the project).
		/// </summary>
		public ProjectTask GetByKeyInRoot(string key, long rootProjectId)
		{
			using var connection = GetConnection();
			// The root compared is the task's own RootProjectId when set, else the project's
			// RootProjectId, else the project's own Id. userId is bound as -1 because Select
			// references it.
			return connection.Query<ProjectTask>(Select + @" WHERE entity.[Key] = @key AND COALESCE(entity.[RootProjectId], (SELECT COALESCE(p.[RootProjectId], p.[Id]) FROM [dbo].[Projects] p WHERE p.[Id] = entity.[ProjectId])) = @rootProjectId",
				new { key, rootProjectId, userId = -1 }).FirstOrDefault();
		}

		public void Delete(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}

			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[ProjectTasks] WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) });
		}

		/// <summary>
		/// The project's tasks and task links.
		/// </summary>
		public void DeleteByProjectId(long id)
		{
			using var connection = GetConnection();
			// Links are matched by their own ProjectId, not through the deleted tasks.
			connection.Execute(@"DELETE FROM [dbo].[ProjectTasks] WHERE [ProjectId] = @id; DELETE FROM [dbo].[ProjectTaskLinks] WHERE [ProjectId] = @id;", new { id });
		}

		/// <summary>
		/// The project's task types (for a positive id) and the shared ones.
		/// </summary>
		public List<ProjectTaskType> GetTypes(long projectId)
		{
			// The conditions are joined with OR: a positive projectId gives the project's types
			// plus the shared ones, and 0 or less gives only the shared types (ProjectId NULL).
			// Deleted types are included.
			var condition = new List<string>();
			if (projectId > 0)
			{
				condition.Add(@"[ProjectId] = @projectId");
			}

			condition.Add(@"[ProjectId] IS NULL");
			using var connection = GetConnection();
			return connection.Query<ProjectTaskType>(SelectTypes + SqlHelper.GetWhere(condition, " OR "), new { projectId }).ToList();
		}

		/// <summary>
		/// The shared task types, or those of the projects that are not deleted (unless deleted ones are asked).
		/// </summary>
		public List<ProjectTaskType> GetTypes(ProjectIdsRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			// With project ids the condition reads A OR B AND C, which SQL evaluates as A OR (B
			// AND C), so shared types come back even when deleted. Without project ids the deleted
			// filter applies to the shared types.
			var projects = request.Ids.FastAny() ? @" OR [ProjectId] IN (SELECT [Id] FROM @ProjectIds)" : string.Empty;
			var notDeleted = request.IsDeleted ? string.Empty : @" AND [IsDeleted] = 0";
			using var connection = GetConnection();
			return connection.Query<ProjectTaskType>($@"{SelectDistinctTypes} WHERE [ProjectId] IS NULL{projects}{notDeleted}", new { ProjectIds = request.Ids.ToLongIds(x => x) }).ToList();
		}

		public List<ProjectTaskType> GetTypesByIds(ProjectIdsRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			// With no ids, an empty list comes back without a query.
			if (!request.Ids.FastAny())
			{
				return new List<ProjectTaskType>(0);
			}

			var notDeleted = request.IsDeleted ? string.Empty : @" AND [IsDeleted] = 0";
			using var connection = GetConnection();
			return connection.Query<ProjectTaskType>($@"{SelectTypes} WHERE [Id] IN (SELECT [Id] FROM @Ids){notDeleted}", new { Ids = request.Ids.ToLongIds(x => x) }).ToList();
		}

		/// <summary>
		/// Marks the task types deleted.
		/// </summary>
		public void DeleteTypes(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}

			using var connection = GetConnection();
			// A soft delete: the rows stay, and reads see the change through IsDeleted.
			connection.Execute(@"UPDATE [dbo].[ProjectTaskTypes] SET [IsDeleted] = 1 WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) });
		}

		/// <summary>
		/// Id 0 adds the link unless the same one is there (the Id then stays 0) and marks both tasks as linked; any
		/// other Id changes the link and recounts HasLinks of the tasks at its ends.
		/// </summary>
		public ProjectTaskLink SaveLink(ProjectTaskLink item)
		{
			ArgumentNullException.ThrowIfNull(item);

			var parameters = new { item.Id, item.FromId, type = (int)item.Type, item.ToId, item.ProjectId };
			using var connection = GetConnection();
			// The INSERT adds a row only when no link has the same ends, project and type, and its
			// OUTPUT goes into @inserted. HasLinks is set at the new link's ends only when a row
			// was inserted. If @inserted is empty, the final SELECT returns no row and
			// ExecuteScalar gives 0.
			if (item.Id == 0)
			{
				item.Id = connection.ExecuteScalar<long>(@"DECLARE @inserted TABLE ([Id] bigint, [FromId] bigint, [ToId] bigint);
														INSERT INTO [dbo].[ProjectTaskLinks] ([ToId], [FromId], [ProjectId], [Type])
														OUTPUT INSERTED.[Id], INSERTED.[FromId], INSERTED.[ToId] INTO @inserted
														SELECT @ToId, @FromId, @ProjectId, @type
														WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ProjectTaskLinks] l WHERE l.[FromId] = @FromId AND l.[ToId] = @ToId AND l.[ProjectId] = @ProjectId AND l.[Type] = @type);
														UPDATE [dbo].[ProjectTasks] SET [HasLinks] = 1, [Updated] = GETUTCDATE() WHERE [Id] IN (SELECT [FromId] FROM @inserted UNION SELECT [ToId] FROM @inserted);
														SELECT [Id] FROM @inserted;", parameters);
			}
			else
			{
				// QueryFirst throws when no link has the Id, so an unknown Id fails the call.
				// OUTPUT INSERTED returns the ends as stored after the change.
				var ends = connection.QueryFirst<(long FromId, long ToId)>(@"UPDATE [dbo].[ProjectTaskLinks] SET [ToId] = @ToId, [FromId] = @FromId, [Type] = @type, [ProjectId] = @ProjectId
																			OUTPUT INSERTED.[FromId], INSERTED.[ToId]
																			WHERE [Id] = @Id", parameters);
				// When both ends come back as 0, the recount is skipped.
				if (ends.FromId != 0 || ends.ToId != 0)
				{
					// Distinct keeps each task once; for example, ends (4,9) and item ends (4,9)
					// give {4,9}.
					var affectedIds = new[] { ends.FromId, ends.ToId, item.FromId, item.ToId }.Distinct();
					// The flag is recounted from the table after the update: a task keeps HasLinks
					// 1 while any link starts or ends at it.
					connection.Execute(@"UPDATE t SET [HasLinks] = CASE WHEN EXISTS (SELECT 1 FROM [dbo].[ProjectTaskLinks] l WHERE l.[FromId] = t.[Id]) OR EXISTS (SELECT 1 FROM [dbo].[ProjectTaskLinks] l WHERE l.[ToId] = t.[Id]) THEN 1 ELSE 0 END,
										[Updated] = GETUTCDATE()
										FROM [dbo].[ProjectTasks] t WHERE t.[Id] IN (SELECT [Id] FROM @TaskIds)", new { TaskIds = affectedIds.ToLongIds(x => x) });
				}
			}

			return item;
		}

		/// <summary>
		/// The links from or to the tasks whose both ends are in the states (open ones when none are given).
		/// </summary>
		public List<ProjectTaskLink> GetLinks(ICollection<long> taskIds, IEnumerable<ProjectState> states = null)
		{
			// When no states are given, the link search uses Default, Open and Open2.
			if (!states.FastAny())
			{
				states = new List<ProjectState> { ProjectState.Default, ProjectState.Open, ProjectState.Open2 };
			}

			// Both end tasks are joined, so a link appears only when each end is in one of the
			// states; a link from an open task to a closed one is left out even when the open task
			// was asked for.
			const string query = @"SELECT l.[Id], l.[ToId], l.[FromId], l.[ProjectId], l.[Type]
								FROM [dbo].[ProjectTaskLinks] l with(nolock)
								JOIN [dbo].[ProjectTasks] pt_from with(nolock) ON l.[FromId] = pt_from.[Id]
								JOIN [dbo].[ProjectTasks] pt_to with(nolock) ON l.[ToId] = pt_to.[Id]
								WHERE (l.[FromId] IN (SELECT [Id] FROM @taskIds) OR l.[ToId] IN (SELECT [Id] FROM @taskIds))
									AND pt_from.[State] IN (SELECT [Id] FROM @taskStates)
									AND pt_to.[State] IN (SELECT [Id] FROM @taskStates)";
			using var connection = GetConnection();
			return connection.Query<ProjectTaskLink>(query, new { taskIds = taskIds.ToLongIds(x => x), taskStates = states.ToLongIds(x => (long)x) }).ToList();
		}

		public ProjectTaskLink GetLinkById(long id)
		{
			using var connection = GetConnection();
			// Returns null when no link has the id.
			return connection.Query<ProjectTaskLink>(@"SELECT [Id], [ToId], [FromId], [ProjectId], [Type] FROM [dbo].[ProjectTaskLinks] with(nolock) WHERE [Id] = @id", new { id }).FirstOrDefault();
		}

		/// <summary>
		/// Deletes the links and recounts HasLinks of the tasks at their ends.
		/// </summary>
		public void DeleteLink(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}

			using var connection = GetConnection();
			// OUTPUT puts the deleted rows' ends into @deleted, so only those tasks are recounted;
			// a task keeps HasLinks 1 while another link still starts or ends at it.
			connection.Execute(@"DECLARE @deleted TABLE ([Id] bigint, [FromId] bigint, [ToId] bigint);
								DELETE FROM [dbo].[ProjectTaskLinks] OUTPUT DELETED.[Id], DELETED.[FromId], DELETED.[ToId] INTO @deleted WHERE [Id] IN (SELECT [Id] FROM @Ids);
								UPDATE t SET [HasLinks] = CASE WHEN EXISTS (SELECT 1 FROM [dbo].[ProjectTaskLinks] l WHERE (l.[FromId] = t.[Id] OR l.[ToId] = t.[Id]) AND l.[Id] NOT IN (SELECT [Id] FROM @deleted)) THEN 1 ELSE 0 END,
									[Updated] = GETUTCDATE()
								FROM [dbo].[ProjectTasks] t
								INNER JOIN (SELECT [FromId] AS [TaskId] FROM @deleted UNION SELECT [ToId] AS [TaskId] FROM @deleted) a ON t.[Id] = a.[TaskId];", new { Ids = ids.ToLongIds(x => x) });
		}

		public void DeleteLinks(long projectId)
		{
			using var connection = GetConnection();
			// Only the links are removed; HasLinks on the tasks is not recounted here.
			connection.Execute(@"DELETE FROM [dbo].[ProjectTaskLinks] WHERE [ProjectId] = @projectId", new { projectId });
		}

		/// <summary>
		/// Deletes the links from or to the tasks and recounts HasLinks of the tasks at their ends.
		/// </summary>
		public void DeleteLinkByTaskIds(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}

			using var connection = GetConnection();
			// Every link touching one of the given tasks is deleted. Each task at a deleted link's
			// end then keeps HasLinks 1 only if a link remains whose both ends lie outside the
			// given ids. Example: when task 5 is given and task 6 links to 5 and to 7, task 6
			// keeps HasLinks through its link to 7.
			connection.Execute(@"DECLARE @deleted TABLE ([FromId] bigint, [ToId] bigint);
								DELETE FROM [dbo].[ProjectTaskLinks] OUTPUT DELETED.[FromId], DELETED.[ToId] INTO @deleted WHERE [FromId] IN (SELECT [Id] FROM @Ids) OR [ToId] IN (SELECT [Id] FROM @Ids);
								UPDATE t SET [HasLinks] = CASE WHEN EXISTS (SELECT 1 FROM [dbo].[ProjectTaskLinks] l WHERE (l.[FromId] = t.[Id] OR l.[ToId] = t.[Id]) AND l.[FromId] NOT IN (SELECT [Id] FROM @Ids) AND l.[ToId] NOT IN (SELECT [Id] FROM @Ids)) THEN 1 ELSE 0 END,
									[Updated] = GETUTCDATE()
								FROM [dbo].[ProjectTasks] t
								INNER JOIN (SELECT [FromId] AS [TaskId] FROM @deleted UNION SELECT [ToId] AS [TaskId] FROM @deleted) a ON t.[Id] = a.[TaskId];", new { Ids = ids.ToLongIds(x => x) });
		}

		/// <summary>
		/// Id 0 inserts; any other Id updates a project's own type (shared types stay).
		/// </summary>
		public List<ProjectTaskType> Save(List<ProjectTaskType> items)
		{
			// A null list gives null back instead of throwing.
			if (items == null)
			{
				return null;
			}

			foreach (var item in items)
			{
				var parameters = new { item.Id, item.Name, item.ProjectId, item.Color, item.Icon, item.IconId, item.ImageId, type = (int)item.Type, item.Order, item.PatternId };
				// Each type opens its own connection and is saved on its own, so a failure part
				// way leaves the earlier types saved.
				using var connection = GetConnection();
				if (item.Id == 0)
				{
					item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectTaskTypes] ([PatternId], [Order], [Name], [Color], [IconId], [Icon], [ImageId], [ProjectId], [Type])
															OUTPUT INSERTED.[Id]
															VALUES (@PatternId, @Order, @Name, @Color, @IconId, @Icon, @ImageId, @ProjectId, @type)", parameters);
				}
				else
				{
					// Shared types (ProjectId NULL) are never changed here, yet the item keeps its
					// Id although no row was updated. A project type's ProjectId can be changed by
					// this statement.
					connection.Execute(@"UPDATE [dbo].[ProjectTaskTypes] SET [PatternId] = @PatternId, [Order] = @Order, [IconId] = @IconId, [Name] = @Name, [Color] = @Color, [Icon] = @Icon, [ImageId] = @ImageId, [ProjectId] = @ProjectId, [Type] = @type
										WHERE [Id] = @Id AND [ProjectId] IS NOT NULL", parameters);
				}
			}

			return items;
		}

		public void SavePerformers(List<ProjectTaskUserPerformer> items)
		{
			// Each performer goes through SavePerformersByIds, which also touches its task each
			// time.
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
		/// Adds the user as a performer of the task unless he is one, and touches the task.
		/// </summary>
		public ProjectTaskUserPerformer SavePerformersByIds(long taskId, long projectId, long userId, long? rootProjectId)
		{
			// Zero ids are refused before any SQL runs, with an ArgumentNullException that names
			// the parameter.
			if (userId == 0)
			{
				throw new ArgumentNullException(nameof(userId));
			}

			if (taskId == 0)
			{
				throw new ArgumentNullException(nameof(taskId));
			}

			var item = new ProjectTaskUserPerformer
			{
				UserId = userId,
				ProjectId = projectId,
				TaskId = taskId,
				RootProjectId = rootProjectId
			};

			using var connection = GetConnection();
			// The NOT EXISTS adds at most one row per task and user; the task's Updated is stamped
			// even when nothing was inserted.
			connection.Execute(@"INSERT INTO [dbo].[ProjectTaskUserPerformer] ([UserId], [TaskId], [ProjectId], [RootProjectId])
								SELECT @UserId, @TaskId, @ProjectId, @RootProjectId
								WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ProjectTaskUserPerformer] ra WHERE ra.[TaskId] = @TaskId AND ra.[UserId] = @UserId);
								UPDATE [dbo].[ProjectTasks] SET [Updated] = GETDATE() WHERE [Id] = @TaskId;", new { item.UserId, item.TaskId, item.ProjectId, item.RootProjectId });
			// The returned item is built from the arguments; nothing is read back from the
			// database.
			return item;
		}

		/// <summary>
		/// Removes the task's performers (the listed users, else all) and touches the task.
		/// </summary>
		public void DeletePerformer(long taskId, ICollection<long> ids = null)
		{
			// When ids is not given or is empty, every performer of the task is removed.
			var conditions = ids.FastAny() ? @" AND [UserId] IN (SELECT [Id] FROM @Ids)" : string.Empty;
			using var connection = GetConnection();
			connection.Execute($@"DELETE FROM [dbo].[ProjectTaskUserPerformer] WHERE [TaskId] = @taskId {conditions};
								UPDATE [dbo].[ProjectTasks] SET [Updated] = GETDATE() WHERE [Id] = @taskId;", new { taskId, Ids = ids.ToLongIds(x => x) });
		}

		public List<long> GetPerformersIdsByTaskId(long taskId)
		{
			using var connection = GetConnection();
			return connection.Query<long>(@"SELECT ptup.[UserId] FROM [dbo].[ProjectTaskUserPerformer] ptup with(nolock) WHERE ptup.[TaskId] = @taskId", new { taskId }).ToList();
		}

		/// <summary>
		/// Estimated, left and spent time of the task and its subtasks that are not closed or failed.
		/// </summary>
		public (long InProcessHours, long ResolvedHours, long ClosedHours) GetTimeTotals(long taskId)
		{
			// The recursive CTE walks down from the task. The task itself is always counted,
			// whatever its state, while a closed or failed subtask is left out together with
			// everything under it. Example: task 1 (Estimated 5) with an open child (3) and a
			// closed child (4) gives an Estimated sum of 8.
			var query = $@"WITH subtree AS (
							SELECT [Id], [Estimated], [TimeLeft], [TimeSpent] FROM [dbo].[ProjectTasks] WHERE [Id] = @taskId
							UNION ALL
							SELECT c.[Id], c.[Estimated], c.[TimeLeft], c.[TimeSpent] FROM [dbo].[ProjectTasks] c
							INNER JOIN subtree s ON c.[ParentId] = s.[Id]
							WHERE c.[State] NOT IN ({(int)ProjectState.Closed}, {(int)ProjectState.Error}, {(int)ProjectState.Error2}))
						SELECT CAST(COALESCE(SUM([Estimated]), 0) AS bigint), CAST(COALESCE(SUM([TimeLeft]), 0) AS bigint), CAST(COALESCE(SUM([TimeSpent]), 0) AS bigint) FROM subtree";
			using var connection = GetConnection();
			// The three sums map to the tuple by position: Estimated, TimeLeft, TimeSpent.
			// COALESCE gives 0 when nothing is summed, so a task id that does not exist yields (0,
			// 0, 0).
			return connection.QueryFirst<(long, long, long)>(query, new { taskId });
		}

		public List<ProjectTaskUserPerformer> GetPerformersByTaskId(long taskId)
		{
			// Wraps the single id in a list and calls the collection overload.
			return GetPerformersByTaskId(new List<long> { taskId });
		}

		public List<ProjectTaskUserPerformer> GetPerformersByTaskId(ICollection<long> taskIds)
		{
			using var connection = GetConnection();
			// The LEFT JOIN to ProjectTasks neither filters rows nor adds columns, so performer
			// rows come back even for tasks that no longer exist. RootProjectId is not selected
			// and keeps its default.
			return connection.Query<ProjectTaskUserPerformer>(@"SELECT ptup.[UserId], ptup.[TaskId], ptup.[ProjectId] FROM [dbo].[ProjectTaskUserPerformer] ptup with(nolock)
																LEFT JOIN [dbo].[ProjectTasks] pt with(nolock) ON pt.[Id] = ptup.[TaskId]
																WHERE ptup.[TaskId] IN (SELECT [Id] FROM @taskIds)", new { taskIds = taskIds.ToLongIds(x => x) }).ToList();
		}

		public async Task<List<ProjectTaskUserPerformer>> GetPerformersByTaskIdsAsync(ICollection<long> taskIds)
		{
			// Empty input gives an empty list without a query.
			if (!taskIds.FastAny())
			{
				return new List<ProjectTaskUserPerformer>(0);
			}

			using var connection = GetConnection();
			return (await connection.QueryAsync<ProjectTaskUserPerformer>(@"SELECT [UserId], [TaskId], [ProjectId] FROM [dbo].[ProjectTaskUserPerformer] with(nolock) WHERE [TaskId] IN (SELECT [Id] FROM @taskIds)",
				new { taskIds = taskIds.ToLongIds(x => x) }).ConfigureAwait(false)).ToList();
		}

		public async Task<List<ProjectTaskUserPerformer>> GetPerformersByProjectIdsAsync(ICollection<long> projectIds)
		{
			if (!projectIds.FastAny())
			{
				return new List<ProjectTaskUserPerformer>(0);
			}

			using var connection = GetConnection();
			// A project id matches the rows of that project and also the rows whose RootProjectId
			// is that project.
			return (await connection.QueryAsync<ProjectTaskUserPerformer>(@"SELECT [UserId], [TaskId], [ProjectId] FROM [dbo].[ProjectTaskUserPerformer] with(nolock) WHERE [ProjectId] IN (SELECT [Id] FROM @projectIds) OR [RootProjectId] IN (SELECT [Id] FROM @projectIds)",
				new { projectIds = projectIds.ToLongIds(x => x) }).ConfigureAwait(false)).ToList();
		}
	}
}

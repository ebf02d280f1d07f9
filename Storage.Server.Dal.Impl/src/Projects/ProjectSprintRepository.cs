/*
 * Reads and writes sprint rows in ProjectSprints through Dapper, and carries sprint changes over
 * to the sprint's tasks. Each public method takes its own connection from GetConnection and
 * disposes it on return, so calls share no open connection or transaction. Multi-statement
 * changes, such as state or order updates, are joined into one batch and sent in a single Execute.
 * GetAsync and GetByRequest build the same filter through PrepareSelect and differ only in running
 * async or sync. Save decides between insert and update by whether Id is 0.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Impl.Projects
{
	/// <summary>
	/// Sprints of projects, on SQL Server.
	/// </summary>
	public sealed class ProjectSprintRepository : RepositoryBase, IProjectSprintRepository
	{
		private const string Select = @"SELECT [Id], [Updated], [State], [Order], [Flags], [Color], [Name], [Description], [ProjectId], [AuthorId], [Status], [Type], [StartDate], [EndDate], [Timestamp], [DeleteUserId], [RootProjectId] FROM [dbo].[ProjectSprints] with(nolock)";

		/// <summary>
		/// As <see cref="Select"/>, with IsFavorite: whether the user (@userId) marked the sprint (@entityType) as a favourite.
		/// </summary>
		private const string SelectWithFavorite = @"SELECT s.[Id], s.[Updated], s.[State], s.[Order], s.[Flags], s.[Color], s.[Name], s.[Description], s.[ProjectId], s.[RootProjectId], s.[AuthorId], s.[Status], s.[Type], s.[StartDate], s.[EndDate], s.[Timestamp], s.[DeleteUserId], s.[RootProjectId],
													CASE WHEN EXISTS (SELECT 1 FROM [dbo].[UserFavorites] favor with(nolock) WHERE favor.[EntityId] = s.[Id] AND favor.[Type] = @entityType AND favor.[UserId] = @userId) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END AS [IsFavorite]
													FROM [dbo].[ProjectSprints] s with(nolock)";

		public ProjectSprintRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Sets the sprints' state (Deleted and Denied clear DeleteUserId) and their tasks' state: Denied gives the
		/// tasks TimeOut, Completed and Canceled give Active; Deleted deletes the tasks that are Denied, Active, TimeOut
		/// or Draft (clearing DeleteUserId).
		/// </summary>
		public void UpdateState(ICollection<long> ids, ProjectState projectState)
		{
			if (!ids.FastAny())
			{
				return;
			}

			// Deleted and Denied also null DeleteUserId; this fixed fragment is spliced into the
			// sprint UPDATE of both the default query and the Deleted query.
			var c = projectState == ProjectState.Deleted || projectState == ProjectState.Denied
				? @", [DeleteUserId] = NULL"
				: string.Empty;
			var query = $@"UPDATE [dbo].[ProjectSprints] SET [State] = @state, [Updated] = GETDATE(){c} WHERE [Id] IN (SELECT [Id] FROM @Ids);
						UPDATE [dbo].[ProjectTasks] SET [State] = @state2 WHERE [SprintId] IN (SELECT [Id] FROM @Ids);";
			// Tasks get the sprint's own state unless a case below maps it to another one.
			var taskState = projectState;
			switch (projectState)
			{
				case ProjectState.Denied:
					taskState = ProjectState.TimeOut;
					break;
				case ProjectState.Completed:
				case ProjectState.Canceled:
					taskState = ProjectState.Active;
					break;
				case ProjectState.Deleted:
					taskState = ProjectState.Active;
					// For Deleted, tasks are filtered through @TaskStates, so tasks in any other
					// state, Completed for example, keep their state. This query binds only
					// @state, so the task state set just above is unused.
					query = $@"UPDATE [dbo].[ProjectSprints] SET [State] = @state, [Updated] = GETDATE(){c} WHERE [Id] IN (SELECT [Id] FROM @Ids);
							UPDATE [dbo].[ProjectTasks] SET [State] = @state, [DeleteUserId] = NULL WHERE [SprintId] IN (SELECT [Id] FROM @Ids) AND [State] IN (SELECT [Id] FROM @TaskStates);";
					break;
			}

			// Passed as a table of ids, which is why each enum value is cast to long.
			var taskStates = new[] { ProjectState.Denied, ProjectState.Active, ProjectState.TimeOut, ProjectState.Draft };
			using var connection = GetConnection();
			connection.Execute(query, new
			{
				state = (int)projectState,
				state2 = (int)taskState,
				Ids = ids.ToLongIds(x => x),
				TaskStates = taskStates.ToLongIds(x => (long)x)
			});
		}

		/// <summary>
		/// One past the project's highest order (1 for its first sprint).
		/// </summary>
		public long GetNextOrder(long projectId)
		{
			using var connection = GetConnection();
			// MAX is NULL when the project has no sprints, so it becomes 0 and the result is 1.
			// With orders 1, 2 and 4, the result is 5.
			return connection.ExecuteScalar<long?>(@"SELECT MAX([Order]) FROM [dbo].[ProjectSprints] with(nolock) WHERE [ProjectId] = @projectId", new { projectId }).GetValueOrDefault() + 1;
		}

		/// <summary>
		/// Id 0 inserts (the new Id written back); any other Id updates, DeleteUserId and Updated included.
		/// </summary>
		public ProjectSprint Save(ProjectSprint item)
		{
			ArgumentNullException.ThrowIfNull(item);

			// State.Value throws when State is null, so every sprint passed in must carry a state.
			var parameters = new
			{
				item.Id,
				item.StartDate,
				item.EndDate,
				item.Name,
				item.Description,
				item.Color,
				item.AuthorId,
				Type = (int)item.Type,
				Status = (int)item.Status,
				State = (int)item.State.Value,
				item.ProjectId,
				item.DeleteUserId,
				Flags = (int)item.Flags,
				item.Order,
				item.RootProjectId
			};

			using var connection = GetConnection();
			if (item.Id == 0)
			{
				// The insert leaves DeleteUserId and Updated to the table; only the update branch
				// writes them.
				item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectSprints] ([State], [Order], [Flags], [Color], [Name], [Description], [EndDate], [StartDate], [AuthorId], [Type], [ProjectId], [Status], [RootProjectId])
														OUTPUT INSERTED.[Id]
														VALUES (@State, @Order, @Flags, @Color, @Name, @Description, @EndDate, @StartDate, @AuthorId, @Type, @ProjectId, @Status, @RootProjectId)", parameters);
			}
			else
			{
				// Updated comes from the server clock (GETDATE), not from the item.
				connection.Execute(@"UPDATE [dbo].[ProjectSprints] SET [DeleteUserId] = @DeleteUserId, [Order] = @Order, [State] = @State, [Flags] = @Flags, [Color] = @Color, [Name] = @Name, [Description] = @Description,
									[EndDate] = @EndDate, [StartDate] = @StartDate, [ProjectId] = @ProjectId, [Status] = @Status, [RootProjectId] = @RootProjectId, [Updated] = GETDATE()
									WHERE [Id] = @Id", parameters);
			}

			return item;
		}

		public async Task<IEnumerable<ProjectSprint>> GetAsync(GetProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			if (!request.ProjectIds.FastAny())
			{
				return new List<ProjectSprint>(0);
			}

			var p = new DynamicParameters();
			var query = PrepareSelect(request, p);
			using var connection = GetConnection();
			// The await finishes before the using disposes the connection, so rows are read while
			// it is still open.
			return await connection.QueryAsync<ProjectSprint>(query, p).ConfigureAwait(false);
		}

		public IEnumerable<ProjectSprint> GetByRequest(GetProjectTaskRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);
			if (!request.ProjectIds.FastAny())
			{
				return new List<ProjectSprint>(0);
			}

			var p = new DynamicParameters();
			var query = PrepareSelect(request, p);
			using var connection = GetConnection();
			// ToList reads all rows before the connection is disposed; returning the lazy sequence
			// would read from a closed connection.
			return connection.Query<ProjectSprint>(query, p).ToList();
		}

		/// <summary>
		/// Sprints whose project or root project is listed; of the states given, else the deleted ones; whose name or
		/// description holds the search text. With a user, IsFavorite comes too.
		/// </summary>
		private static string PrepareSelect(GetProjectTaskRequest request, DynamicParameters p)
		{
			// Both branches add their parameters to p, so the caller must run the returned SQL
			// with that same p.
			var query = Select;
			if (request.User != null)
			{
				p.Add("@entityType", (int)EntityTypes.Sprint);
				p.Add("@userId", request.User.Id);
				query = SelectWithFavorite;
			}

			// A sprint matches when the listed id is its direct project or its root project.
			var condition = new List<string> { @"([ProjectId] IN (SELECT [Id] FROM @ProjectIds) OR [RootProjectId] IN (SELECT [Id] FROM @ProjectIds))" };
			p.Add("@ProjectIds", request.ProjectIds.ToLongIds(x => x));
			if (request.States.FastAny())
			{
				condition.Add(@"[State] IN (SELECT [Id] FROM @States)");
				p.Add("@States", request.States.ToLongIds(x => (long)x));
			}
			else
			{
				// With no states asked for, only Deleted sprints are returned, not every state.
				p.Add("@State", (int)ProjectState.Deleted);
				condition.Add(@"[State] = @State");
			}

			if (!string.IsNullOrEmpty(request.Like))
			{
				// The text is wrapped in %, so "ab" matches any name or description containing
				// "ab". Any % or _ inside the text still acts as a wildcard.
				p.Add("@like", "%" + request.Like + "%");
				condition.Add(@"([Name] LIKE @like OR [Description] LIKE @like)");
			}

			return query + SqlHelper.GetWhere(condition);
		}

		public List<ProjectSprint> Get(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				// Empty or null ids return at once, with no query sent.
				return new List<ProjectSprint>(0);
			}

			using var connection = GetConnection();
			return connection.Query<ProjectSprint>(Select + @" WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) }).ToList();
		}

		/// <summary>
		/// Moves the sprint to a new place, and to a new project (its tasks and their performers too) and state when
		/// given, in one batch: the sprints of the project at or after the new order move one down first.
		/// </summary>
		public void UpdateOrder(UpdateOrderRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			var query = new List<string>();
			var columns = new List<string> { @"[Order] = @newOrder" };
			var parameters = new DynamicParameters();
			parameters.Add("@id", request.Id);
			parameters.Add("@newOrder", request.NewOrder);
			// A new project moves the sprint's task performers and tasks along with the sprint.
			// The performers are updated first, while their tasks still point to this sprint.
			if (request.NewParentId != null)
			{
				parameters.Add("@projectId", request.NewParentId.Value);
				query.Add(@"UPDATE [dbo].[ProjectTaskUserPerformer] SET [ProjectId] = @projectId WHERE [TaskId] IN (SELECT [Id] FROM [dbo].[ProjectTasks] WHERE [SprintId] = @id);");
				query.Add(@"UPDATE [dbo].[ProjectTasks] SET [ProjectId] = @projectId WHERE [SprintId] = @id;");
				columns.Add(@"[ProjectId] = @projectId");
			}
			else if (request.ParentId != null)
			{
				// Without a new project, the shift below uses the current one.
				parameters.Add("@projectId", request.ParentId.Value);
			}

			if (request.State != null)
			{
				parameters.Add("@newState", request.State.Value);
				columns.Add(@"[State] = @newState");
			}

			// The shift runs only when ParentId is given. For example, ParentId 5, NewParentId 7,
			// NewOrder 3: sprints of project 7 at order 3 or above each move up by one, and then
			// this sprint takes order 3 in project 7.
			if (request.ParentId != null)
			{
				// The moved sprint may be shifted here too, but the final UPDATE below sets its
				// order again.
				query.Add(@"UPDATE [dbo].[ProjectSprints] SET [Order] = [Order] + 1 WHERE [ProjectId] = @projectId AND [Order] >= @newOrder;");
			}

			// The sprint's own row is written last, so the shift above cannot change its new
			// order.
			query.Add(@"UPDATE [dbo].[ProjectSprints] SET " + string.Join(", ", columns) + @" WHERE [Id] = @id;");
			using var connection = GetConnection();
			connection.Execute(string.Join(" ", query), parameters);
		}

		public ProjectSprint GetById(long id)
		{
			using var connection = GetConnection();
			return connection.Query<ProjectSprint>(Select + @" WHERE [Id] = @id", new { id }).FirstOrDefault();
		}

		public ProjectSprint GetByName(string name, long projectId)
		{
			using var connection = GetConnection();
			// When several sprints of the project share the name, an arbitrary one is returned.
			return connection.Query<ProjectSprint>(Select + @" WHERE [Name] = @name AND [ProjectId] = @projectId", new { name, projectId }).FirstOrDefault();
		}

		public void Delete(long id)
		{
			using var connection = GetConnection();
			// Only the sprint row is removed; its tasks and custom views are not touched here.
			connection.Execute(@"DELETE FROM [dbo].[ProjectSprints] WHERE [Id] = @id", new { id });
		}

		/// <summary>
		/// The custom views of the project's sprints go first, then the sprints.
		/// </summary>
		public void DeleteByProjectId(long id)
		{
			using var connection = GetConnection();
			// The views are found through the project's sprints, so they have to be deleted while
			// those sprint rows still exist.
			connection.Execute(@"DELETE FROM [dbo].[CustomViews] WHERE [EntityType] = @entityType AND [EntityId] IN (SELECT [Id] FROM [dbo].[ProjectSprints] WHERE [ProjectId] = @id);
								DELETE FROM [dbo].[ProjectSprints] WHERE [ProjectId] = @id;", new { id, entityType = (int)EntityTypes.Sprint });
		}
	}
}

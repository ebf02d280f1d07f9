using System.Data;
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Impl.Projects;

/// <summary>
/// Projects, their tree and order, and the statuses of projects and their entities, on SQL Server.
/// </summary>
public sealed class ProjectRepository : RepositoryBase, IProjectRepository
{
	private const string Select = @"SELECT entity.[Id], entity.[Updated], entity.[State], entity.[Flags], entity.[IconId], entity.[Order], entity.[Description], entity.[ParentId], entity.[Name], entity.[Key], entity.[CustomerId], entity.[ImageId], entity.[OwnerId], entity.[Type], entity.[Color], entity.[TemplateId], entity.[Status], entity.[ExternalId], entity.[Timestamp], entity.[DeleteUserId]
									FROM [dbo].[Projects] entity with(nolock)";

	/// <summary>
	/// As <see cref="Select"/>, with IsFavorite: whether the user (@userId) marked the project (@entityType) as a favourite.
	/// </summary>
	private const string SelectWithFavorite = @"SELECT entity.[Id], entity.[Updated], entity.[State], entity.[Flags], entity.[IconId], entity.[Order], entity.[Description], entity.[ParentId], entity.[Name], entity.[Key], entity.[CustomerId], entity.[ImageId], entity.[OwnerId], entity.[Type], entity.[Color], entity.[TemplateId], entity.[Status], entity.[ExternalId], entity.[Timestamp], entity.[DeleteUserId],
												CASE WHEN favor.[EntityId] IS NOT NULL THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END AS [IsFavorite]
												FROM [dbo].[Projects] entity with(nolock)
												LEFT JOIN [dbo].[UserFavorites] favor with(nolock) ON favor.[EntityId] = entity.[Id] AND favor.[Type] = @entityType AND favor.[UserId] = @userId";

	private const string SelectStatuses = @"SELECT [Id], [Name], [Color], [Order], [Icon], [ImageId], [EntityId], [EntityType], [Type], [PatternId], [IsDeleted], [IsDefault] FROM [dbo].[ProjectStatuses] with(nolock)";

	public ProjectRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// The highest order of all projects (0 for none).
	/// </summary>
	public long GetNextOrder()
	{
		using var connection = GetConnection();
		return connection.ExecuteScalar<long?>(@"SELECT MAX([Order]) FROM [dbo].[Projects] with(nolock)").GetValueOrDefault();
	}

	/// <summary>
	/// Whether another project under the same parent (or at the top) holds the order.
	/// </summary>
	public bool HasSiblingWithOrder(long id, long? parentId, long order)
	{
		var param = new DynamicParameters();
		param.Add("@id", id);
		param.Add("@parentId", parentId, DbType.Int64);
		param.Add("@order", order);
		using var connection = GetConnection();
		return connection.ExecuteScalar<bool>(@"SELECT CASE WHEN EXISTS (SELECT 1 FROM [dbo].[Projects] with(nolock) WHERE [Id] <> @id AND [Order] = @order AND ((@parentId IS NULL AND [ParentId] IS NULL) OR [ParentId] = @parentId)) THEN 1 ELSE 0 END", param);
	}

	/// <summary>
	/// Moves the project to the new parent and order in one batch: closes its gap under the old parent, opens one
	/// under the new, sets the state when given.
	/// </summary>
	public void UpdateOrder(UpdateOrderRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);

		var listSql = new List<string>();
		var parameters = new DynamicParameters();
		parameters.Add("@id", request.Id);
		parameters.Add("@newOrder", request.NewOrder);
		parameters.Add("@newParentId", request.NewParentId);
		if (!Equals(request.ParentId, request.NewParentId))
		{
			parameters.Add("@currentParentId", request.ParentId);
			listSql.Add(request.ParentId.HasValue
				? @"UPDATE [dbo].[Projects] SET [Order] = [Order] - 1 WHERE [ParentId] = @currentParentId AND [Order] > (SELECT [Order] FROM [dbo].[Projects] WHERE [Id] = @id);"
				: @"UPDATE [dbo].[Projects] SET [Order] = [Order] - 1 WHERE [ParentId] IS NULL AND [Order] > (SELECT [Order] FROM [dbo].[Projects] WHERE [Id] = @id);");
		}

		listSql.Add(request.NewParentId.HasValue
			? @"UPDATE [dbo].[Projects] SET [Order] = [Order] + 1 WHERE [ParentId] = @newParentId AND [Order] >= @newOrder AND [Id] <> @id;"
			: @"UPDATE [dbo].[Projects] SET [Order] = [Order] + 1 WHERE [ParentId] IS NULL AND [Order] >= @newOrder AND [Id] <> @id;");

		if (request.State.HasValue)
		{
			parameters.Add("@newState", request.State.Value);
			listSql.Add(@"UPDATE [dbo].[Projects] SET [State] = @newState WHERE [Id] = @id;");
		}

		listSql.Add(@"UPDATE [dbo].[Projects] SET [Order] = @newOrder, [ParentId] = @newParentId WHERE [Id] = @id;");
		using var connection = GetConnection();
		connection.Execute(string.Join(" ", listSql), parameters);
	}

	public List<Project> GetChildren(ICollection<long> ids)
	{
		if (!ids.FastAny()) return new List<Project>();

		using var connection = GetConnection();
		return connection.Query<Project>(Select + @" WHERE entity.[ParentId] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) }).ToList();
	}

	/// <summary>
	/// The ids of every project below the given ones, at any depth.
	/// </summary>
	public List<long> GetRecursiveChildren(ICollection<long> ids)
	{
		if (!ids.FastAny()) return new List<long>();

		const string sql = @"WITH project_tree AS (
								SELECT entity.[Id] FROM [dbo].[Projects] entity WHERE entity.[ParentId] IN (SELECT [Id] FROM @Ids)
								UNION ALL
								SELECT child.[Id] FROM [dbo].[Projects] child JOIN project_tree parent ON child.[ParentId] = parent.[Id])
							SELECT [Id] FROM project_tree";
		using var connection = GetConnection();
		return connection.Query<long>(sql, new { Ids = ids.ToLongIds(x => x) }).ToList();
	}

	/// <summary>
	/// The top project above this one (only its Id is read).
	/// </summary>
	public Project GetRoot(long id)
	{
		const string sql = @"WITH project_path AS (
								SELECT [Id], [ParentId] FROM [dbo].[Projects] WHERE [Id] = @Id
								UNION ALL
								SELECT p.[Id], p.[ParentId] FROM [dbo].[Projects] p JOIN project_path child ON child.[ParentId] = p.[Id])
							SELECT TOP 1 [Id] FROM project_path WHERE [ParentId] IS NULL";
		using var connection = GetConnection();
		return connection.QueryFirst<Project>(sql, new { Id = id });
	}

	/// <summary>
	/// The project with its task types, its own statuses and its flexible-table links.
	/// </summary>
	public void Delete(long id)
	{
		using var connection = GetConnection();
		connection.Execute(@"DELETE FROM [dbo].[Projects] WHERE [Id] = @id;
							DELETE FROM [dbo].[ProjectTaskTypes] WHERE [ProjectId] = @id;
							DELETE FROM [dbo].[ProjectStatuses] WHERE [EntityType] = @entityType AND [EntityId] = @id;
							DELETE FROM [dbo].[ProjectFlexibleTableLinks] WHERE [ProjectId] = @id;", new { id, entityType = (int)EntityTypes.Project });
	}

	public List<Project> GetByIds(ICollection<long> ids)
	{
		if (!ids.FastAny()) return new List<Project>();

		using var connection = GetConnection();
		return connection.Query<Project>(Select + @" WHERE entity.[Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) }).ToList();
	}

	/// <summary>
	/// The given projects and every project above them, each once.
	/// </summary>
	public List<long> GetDistinctWithParents(ICollection<long> ids)
	{
		if (!ids.FastAny()) return new List<long>();

		const string sql = @"WITH hierarchy AS (
								SELECT [Id], [ParentId] FROM [dbo].[Projects] WHERE [Id] IN (SELECT [Id] FROM @Ids)
								UNION ALL
								SELECT parent.[Id], parent.[ParentId] FROM [dbo].[Projects] parent INNER JOIN hierarchy child ON child.[ParentId] = parent.[Id])
							SELECT DISTINCT [Id] FROM hierarchy WHERE [Id] IS NOT NULL";
		using var connection = GetConnection();
		return connection.Query<long>(sql, new { Ids = ids.ToLongIds(x => x) }).ToList();
	}

	public Project Get(string key)
	{
		using var connection = GetConnection();
		return connection.Query<Project>(Select + @" WHERE entity.[Key] = @key", new { key }).FirstOrDefault();
	}

	/// <summary>
	/// The user's own projects or the listed ones, with whether the user marked each as a favourite.
	/// </summary>
	public List<Project> GetByUserId(long userId, ICollection<long> ids)
	{
		var whereRaw = new List<string> { @"entity.[OwnerId] = @userId" };
		if (ids.FastAny())
		{
			whereRaw.Add(@"entity.[Id] IN (SELECT [Id] FROM @Ids)");
		}

		using var connection = GetConnection();
		return connection.Query<Project>(SelectWithFavorite + SqlHelper.GetWhere(whereRaw, " OR "),
			new { Ids = ids.ToLongIds(x => x), userId, entityType = (int)EntityTypes.Project }).ToList();
	}

	/// <summary>
	/// Id 0 inserts unless a project has the key (the Id then stays 0); any other Id updates.
	/// </summary>
	public Project Save(Project item)
	{
		ArgumentNullException.ThrowIfNull(item);

		var sp = new
		{
			item.State,
			item.Flags,
			item.IconId,
			item.Description,
			item.Id,
			item.ImageId,
			item.Name,
			item.CustomerId,
			item.Key,
			item.OwnerId,
			item.Color,
			item.Type,
			item.Status,
			item.TemplateId,
			item.ExternalId,
			item.ParentId,
			item.Order,
			item.RootProjectId
		};

		using var connection = GetConnection();
		if (item.Id == 0)
		{
			item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[Projects] ([State], [Flags], [IconId], [Description], [ParentId], [Name], [Key], [CustomerId], [ImageId], [OwnerId], [Type], [Color], [TemplateId], [Status], [ExternalId], [Order], [RootProjectId])
													OUTPUT INSERTED.[Id]
													SELECT @State, @Flags, @IconId, @Description, @ParentId, @Name, @Key, @CustomerId, @ImageId, @OwnerId, @Type, @Color, @TemplateId, @Status, @ExternalId, @Order, @RootProjectId
													WHERE NOT EXISTS (SELECT 1 FROM [dbo].[Projects] p WHERE p.[Key] = @Key)", sp);
		}
		else
		{
			connection.Execute(@"UPDATE [dbo].[Projects] SET [ParentId] = @ParentId, [State] = @State, [Flags] = @Flags, [Order] = @Order, [IconId] = @IconId, [Description] = @Description, [Name] = @Name, [Key] = @Key,
								[CustomerId] = @CustomerId, [Color] = @Color, [ImageId] = @ImageId, [TemplateId] = @TemplateId, [Status] = @Status, [ExternalId] = @ExternalId, [RootProjectId] = @RootProjectId
								WHERE [Id] = @Id", sp);
		}

		return item;
	}

	/// <summary>
	/// Takes the project's next task number.
	/// </summary>
	public long GetNextId(long id)
	{
		using var connection = GetConnection();
		return connection.ExecuteScalar<long>(@"UPDATE [dbo].[Projects] SET [MaxId] = [MaxId] + 1 OUTPUT INSERTED.[MaxId] WHERE [Id] = @Id", new { Id = id });
	}

	/// <summary>
	/// Raises the project's task number to the value when it is lower.
	/// </summary>
	public void EnsureMaxId(long id, long value)
	{
		using var connection = GetConnection();
		connection.Execute(@"UPDATE [dbo].[Projects] SET [MaxId] = @value WHERE [Id] = @Id AND COALESCE([MaxId], 0) < @value", new { Id = id, value });
	}

	public List<ProjectStatusType> GetStatusTypes(ICollection<long> entityIds, EntityTypes entityType, bool isDeleted = false, bool isDefault = false, int? type = default)
	{
		var whereRaw = new List<string> { @"[EntityId] IN (SELECT [Id] FROM @EntityIds)", @"[EntityType] = @entityType" };
		if (!isDeleted)
		{
			whereRaw.Add(@"[IsDeleted] = 0");
		}

		if (isDefault)
		{
			whereRaw.Add(@"[IsDefault] = 1");
		}

		if (type.HasValue)
		{
			whereRaw.Add(@"[Type] = @type");
		}

		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(SelectStatuses + SqlHelper.GetWhere(whereRaw),
			new { EntityIds = entityIds.ToLongIds(x => x), entityType = (int)entityType, type }).ToList();
	}

	/// <summary>
	/// The statuses of the entity type that belong to no entity.
	/// </summary>
	public List<ProjectStatusType> GetStatusTypesDefault(EntityTypes entityType)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(SelectStatuses + @" WHERE [EntityId] IS NULL AND [EntityType] = @entityType", new { entityType = (int)entityType }).ToList();
	}

	/// <summary>
	/// Sets the projects' state (with the time and who deleted them) and gives their sprints, tasks and table links
	/// the state to restore from (Deleted, Completed, Suspended) or the same; Restore brings back the sprints, tasks
	/// and links that are in a to-restore state (2, 8, 4, 20).
	/// </summary>
	public void UpdateState(ICollection<long> ids, ProjectState projectState, long? userId)
	{
		if (!ids.FastAny()) return;

		var state = projectState;
		var sql = @"UPDATE [dbo].[Projects] SET [State] = @state, [Updated] = GETDATE(), [DeleteUserId] = @userId WHERE [Id] IN (SELECT [Id] FROM @Ids);
					UPDATE [dbo].[ProjectSprints] SET [State] = @state2 WHERE [ProjectId] IN (SELECT [Id] FROM @Ids);
					UPDATE [dbo].[ProjectTasks] SET [State] = @state2 WHERE [ProjectId] IN (SELECT [Id] FROM @Ids);
					UPDATE [dbo].[ProjectFlexibleTableLinks] SET [State] = @state2 WHERE [ProjectId] IN (SELECT [Id] FROM @Ids);";
		switch (projectState)
		{
			case ProjectState.Deleted:
				state = ProjectState.DeletedToRestore;
				break;
			case ProjectState.Completed:
				state = ProjectState.CompletedToRestore;
				break;
			case ProjectState.Suspended:
				state = ProjectState.SuspendedToRestore;
				break;
			case ProjectState.Restore:
				sql = @"UPDATE [dbo].[Projects] SET [State] = @state, [Updated] = GETDATE() WHERE [Id] IN (SELECT [Id] FROM @Ids);
						UPDATE [dbo].[ProjectSprints] SET [State] = @state WHERE [ProjectId] IN (SELECT [Id] FROM @Ids) AND [State] IN (SELECT [Id] FROM @To);
						UPDATE [dbo].[ProjectTasks] SET [State] = @state WHERE [ProjectId] IN (SELECT [Id] FROM @Ids) AND [State] IN (SELECT [Id] FROM @To);
						UPDATE [dbo].[ProjectFlexibleTableLinks] SET [State] = @state WHERE [ProjectId] IN (SELECT [Id] FROM @Ids) AND [State] IN (SELECT [Id] FROM @To);";
				break;
		}

		using var connection = GetConnection();
		connection.Execute(sql, new
		{
			state = projectState,
			state2 = state,
			userId,
			Ids = ids.ToLongIds(x => x),
			To = new long[] { 2, 8, 4, 20 }.ToLongIds(x => x)
		});
	}

	/// <summary>
	/// Marks an entity's own status (not a default one) deleted.
	/// </summary>
	public void DeleteStatusTypes(long id)
	{
		using var connection = GetConnection();
		connection.Execute(@"UPDATE [dbo].[ProjectStatuses] SET [IsDeleted] = 1 WHERE [Id] = @id AND [EntityId] IS NOT NULL", new { id });
	}

	public List<ProjectStatusType> GetStatusTypes(ICollection<long> ids, bool isDeleted = false)
	{
		if (!ids.FastAny()) return new List<ProjectStatusType>();

		var where = new List<string> { @"[Id] IN (SELECT [Id] FROM @Ids)" };
		if (!isDeleted)
		{
			where.Add(@"[IsDeleted] = 0");
		}

		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(SelectStatuses + SqlHelper.GetWhere(where), new { Ids = ids.ToLongIds(x => x) }).ToList();
	}

	public ProjectStatusType GetStatusTypes(long id)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(SelectStatuses + @" WHERE [Id] = @id", new { id }).FirstOrDefault();
	}

	/// <summary>
	/// The entity's default status of the type, else the first made from a pattern; deleted ones left out.
	/// </summary>
	public ProjectStatusType GetEntityDefaultStatus(EntityTypes entityType, long entityId, int type = 2)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(@"SELECT TOP 1 [Id], [Name], [Color], [Order], [Icon], [ImageId], [EntityId], [EntityType], [Type], [PatternId], [IsDeleted], [IsDefault]
													FROM [dbo].[ProjectStatuses] with(nolock)
													WHERE [EntityType] = @entityType AND [EntityId] = @entityId AND [Type] = @type AND ([IsDefault] = 1 OR [PatternId] IS NOT NULL) AND [IsDeleted] = 0
													ORDER BY CASE WHEN [IsDefault] = 1 THEN 0 ELSE 1 END, [Id]", new { entityType = (int)entityType, entityId, type }).FirstOrDefault();
	}

	/// <summary>
	/// The base status of the name and type, added when missing.
	/// </summary>
	private ProjectBaseStatusType GetOrAddBaseStatusType(string name, int type)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectBaseStatusType>(@"INSERT INTO [dbo].[ProjectBaseStatuses] ([Name], [Type])
														SELECT @name, @type WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ProjectBaseStatuses] pbs WITH (UPDLOCK, HOLDLOCK) WHERE pbs.[Name] = @name AND pbs.[Type] = @type);
														SELECT [Id], [Name], [Type], [Timestamp] FROM [dbo].[ProjectBaseStatuses] WHERE [Name] = @name AND [Type] = @type;", new { name, type }).FirstOrDefault();
	}

	/// <summary>
	/// Each status in its own transaction, on its base status: a new default first clears the entity's other
	/// default of the type; Id 0 inserts, any other Id updates. A failure is answered as NotAcceptable.
	/// </summary>
	public List<ProjectStatusType> Save(List<ProjectStatusType> items)
	{
		ArgumentNullException.ThrowIfNull(items);

		foreach (var item in items)
		{
			var baseStatus = GetOrAddBaseStatusType(item.Name, item.Type);
			var sp = new
			{
				item.Id,
				item.Name,
				item.EntityId,
				item.EntityType,
				Color = item.Color ?? string.Empty,
				item.Icon,
				item.IconId,
				item.ImageId,
				item.Order,
				item.Type,
				item.PatternId,
				item.IsDefault,
				BaseId = baseStatus.Id
			};

			using var connection = GetConnection();
			connection.Open();
			using var transaction = connection.BeginTransaction();
			try
			{
				if (item.IsDefault)
				{
					connection.Execute(@"UPDATE [dbo].[ProjectStatuses] SET [IsDefault] = 0 WHERE [EntityId] = @EntityId AND [EntityType] = @EntityType AND [Type] = @Type AND [IsDefault] = 1",
						new { item.EntityId, EntityType = (int)item.EntityType, item.Type }, transaction);
				}

				if (item.Id == 0)
				{
					item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectStatuses] ([PatternId], [Name], [Order], [Color], [Icon], [ImageId], [EntityId], [EntityType], [Type], [IsDefault], [BaseId])
															OUTPUT INSERTED.[Id]
															VALUES (@PatternId, @Name, @Order, @Color, @Icon, @ImageId, @EntityId, @EntityType, @Type, @IsDefault, @BaseId)", sp, transaction);
				}
				else
				{
					connection.Execute(@"UPDATE [dbo].[ProjectStatuses] SET [BaseId] = @BaseId, [Name] = @Name, [Order] = @Order, [Color] = @Color, [Icon] = @Icon, [ImageId] = @ImageId, [EntityId] = @EntityId, [Type] = @Type, [IsDefault] = @IsDefault
										WHERE [Id] = @Id", sp, transaction);
				}

				transaction.Commit();
			}
			catch (Exception ex)
			{
				transaction.Rollback();
				throw new ApiException(ApiStatusCode.NotAcceptable, $"Ошибка при сохранении статуса: {ex.Message}");
			}
		}

		return items;
	}

	/// <summary>
	/// Makes the status the entity's default of the type, clearing the other.
	/// </summary>
	public ProjectStatusType ChangeProjectDefaultStatus(long id, long entityId, EntityTypes entityType, int type)
	{
		const string sql = @"UPDATE [dbo].[ProjectStatuses] SET [IsDefault] = 0 WHERE [EntityId] = @entityId AND [EntityType] = @entityType AND [Type] = @type AND [IsDefault] = 1;
							UPDATE [dbo].[ProjectStatuses] SET [IsDefault] = 1 OUTPUT INSERTED.* WHERE [Id] = @id;";
		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(sql, new { id, entityId, entityType = (int)entityType, type }).FirstOrDefault(x => x.Id == id);
	}
}

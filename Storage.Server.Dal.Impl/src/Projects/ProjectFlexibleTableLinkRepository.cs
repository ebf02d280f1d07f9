using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;

namespace Storage.Server.Dal.Impl.Projects;

/// <summary>
/// Ordered links between projects and flexible tables, each with an access type and a state, on SQL Server.
/// </summary>
public sealed class ProjectFlexibleTableLinkRepository : RepositoryBase, IProjectFlexibleTableLinkRepository
{
	private const string Select = @"SELECT entity.[Id], entity.[ProjectId], entity.[TableId], entity.[OwnerId], entity.[AccessType], entity.[Order], entity.[State] FROM [dbo].[ProjectFlexibleTableLinks] entity with(nolock)";

	/// <summary>
	/// Moves the project's links at or after @Order one down, to make room.
	/// </summary>
	private const string Shift = @"UPDATE [dbo].[ProjectFlexibleTableLinks] SET [Order] = [Order] + 1 WHERE [ProjectId] = @ProjectId AND [Order] >= @Order;";

	public ProjectFlexibleTableLinkRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	public ProjectFlexibleTableLink Get(long id)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectFlexibleTableLink>(Select + @" WHERE entity.[Id] = @id", new { id }).FirstOrDefault();
	}

	public List<ProjectFlexibleTableLink> GetByIds(ProjectFlexibleTableLinkRequest request)
	{
		var p = new DynamicParameters();
		var conditions = GetCondition(request, p);
		using var connection = GetConnection();
		return connection.Query<ProjectFlexibleTableLink>(Select + SqlHelper.GetWhere(conditions), p).ToList();
	}

	public IEnumerable<ProjectFlexibleTableLink> GetByProjectId(long projectId)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectFlexibleTableLink>(Select + @" WHERE entity.[ProjectId] = @projectId", new { projectId }).ToList();
	}

	public List<ProjectFlexibleTableLink> GetByProjectIds(ProjectFlexibleTableLinkRequest request)
	{
		return GetByIds(request);
	}

	public IEnumerable<ProjectFlexibleTableLink> GetByTableId(long tableId)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectFlexibleTableLink>(Select + @" WHERE entity.[TableId] = @tableId", new { tableId }).ToList();
	}

	/// <summary>
	/// Each table id (positive ones) with the distinct projects linked to it; tables without links are absent.
	/// </summary>
	public Dictionary<long, List<long>> GetProjectsGroupedByTablesIds(List<long> tableIds)
	{
		var uniqueIds = tableIds?.Where(x => x > 0).Distinct().ToArray();
		if (!uniqueIds.FastAny())
		{
			return new Dictionary<long, List<long>>();
		}

		const string sql = @"SELECT DISTINCT [TableId], [ProjectId] FROM [dbo].[ProjectFlexibleTableLinks] with(nolock) WHERE [TableId] IN (SELECT [Id] FROM @TableIds)";
		using var connection = GetConnection();
		return connection.Query<(long TableId, long ProjectId)>(sql, new { TableIds = uniqueIds.ToLongIds(x => x) })
			.GroupBy(x => x.TableId)
			.ToDictionary(x => x.Key, x => x.Select(y => y.ProjectId).ToList());
	}

	/// <summary>
	/// Id 0 inserts (the new Id written back), any other Id updates project, table and access type; either way the
	/// project's links at or after Order first move one down.
	/// </summary>
	public ProjectFlexibleTableLink Save(ProjectFlexibleTableLink item)
	{
		ArgumentNullException.ThrowIfNull(item, nameof(item));

		var obj = new { item.Id, item.ProjectId, item.TableId, item.OwnerId, AccessType = (int)item.AccessType, item.Order };
		using var connection = GetConnection();
		if (item.Id == 0)
		{
			item.Id = connection.ExecuteScalar<long>(Shift + @"
								INSERT INTO [dbo].[ProjectFlexibleTableLinks] ([ProjectId], [TableId], [OwnerId], [AccessType], [Order]) OUTPUT INSERTED.[Id] VALUES (@ProjectId, @TableId, @OwnerId, @AccessType, @Order);", obj);
		}
		else
		{
			connection.Execute(Shift + @"
								UPDATE [dbo].[ProjectFlexibleTableLinks] SET [ProjectId] = @ProjectId, [TableId] = @TableId, [AccessType] = @AccessType WHERE [Id] = @Id;", obj);
		}

		return item;
	}

	/// <summary>
	/// Opens a gap at the order in the project, then gives that order to the table's links.
	/// </summary>
	public void UpdateOrder(long projectId, long tableId, long order)
	{
		using var connection = GetConnection();
		connection.Execute(Shift + @" UPDATE [dbo].[ProjectFlexibleTableLinks] SET [Order] = @Order WHERE [TableId] = @TableId;",
			new { TableId = tableId, ProjectId = projectId, Order = order });
	}

	public void ChangeState(long id, ProjectState state)
	{
		using var connection = GetConnection();
		connection.Execute(@"UPDATE [dbo].[ProjectFlexibleTableLinks] SET [State] = @State WHERE [Id] = @id", new { id, State = (int)state });
	}

	public void ChangeState(long projectId, long tableId, ProjectState state)
	{
		using var connection = GetConnection();
		connection.Execute(@"UPDATE [dbo].[ProjectFlexibleTableLinks] SET [State] = @State WHERE [ProjectId] = @projectId AND [TableId] = @tableId", new { projectId, tableId, State = (int)state });
	}

	public void Delete(long id)
	{
		using var connection = GetConnection();
		connection.Execute(@"DELETE FROM [dbo].[ProjectFlexibleTableLinks] WHERE [Id] = @Id", new { Id = id });
	}

	/// <summary>
	/// AND-ed filters; without states, deleted links are left out.
	/// </summary>
	private static List<string> GetCondition(ProjectFlexibleTableLinkRequest request, DynamicParameters p)
	{
		var conditions = new List<string>();
		if (request.Ids.FastAny())
		{
			p.Add("@Ids", request.Ids.ToLongIds(x => x));
			conditions.Add(@"entity.[Id] IN (SELECT [Id] FROM @Ids)");
		}

		if (request.ProjectIds.FastAny())
		{
			p.Add("@ProjectIds", request.ProjectIds.ToLongIds(x => x));
			conditions.Add(@"entity.[ProjectId] IN (SELECT [Id] FROM @ProjectIds)");
		}

		if (request.TableIds.FastAny())
		{
			p.Add("@TableIds", request.TableIds.ToLongIds(x => x));
			conditions.Add(@"entity.[TableId] IN (SELECT [Id] FROM @TableIds)");
		}

		if (request.States.FastAny())
		{
			p.Add("@States", request.States.ToLongIds(x => (long)x));
			conditions.Add(@"entity.[State] IN (SELECT [Id] FROM @States)");
		}
		else
		{
			p.Add("@State", (int)ProjectState.Deleted);
			conditions.Add(@"entity.[State] <> @State");
		}

		return conditions;
	}
}

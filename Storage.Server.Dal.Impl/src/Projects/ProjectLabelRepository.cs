/*
 * Reads and writes project labels with Dapper, and each method opens its own connection through
 * GetConnection. Labels are looked up by id, by a set of ids or by project, or through
 * ProjectTaskLabelLinks to find which labels are attached to given entities. Sets of ids are sent
 * as a table-valued parameter built by ToLongIds and read back in SQL with SELECT [Id] FROM @Name.
 * The upserts choose between insert and update by whether Id is 0.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;

namespace Storage.Server.Dal.Impl.Projects;

/// <summary>
/// Labels of a project, on SQL Server; their links to entities are kept in ProjectTaskLabelLinks.
/// </summary>
public sealed class ProjectLabelRepository : RepositoryBase, IProjectLabelRepository
{
	private const string Select = @"SELECT [Id], [ProjectId], [Color], [Name], [OwnerId], [Order] FROM [dbo].[ProjectLabels] with(nolock)";

	public ProjectLabelRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	public ProjectLabelEntity Get(long id)
	{
		using var connection = GetConnection();
		// Returns the type's default, which is null for a class, when no label has this id.
		return connection.QueryFirstOrDefault<ProjectLabelEntity>(Select + @" WHERE [Id] = @id", new { id });
	}

	public ICollection<ProjectLabelEntity> GetByIds(ICollection<long> ids)
	{
		using var connection = GetConnection();
		// There is no early return for an empty collection here; ids go straight to ToLongIds and
		// the query runs.
		return connection.Query<ProjectLabelEntity>(Select + @" WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) }).ToList();
	}

	/// <summary>
	/// Id 0 inserts (the new Id written back); any other Id updates color and name only. Order is not written.
	/// </summary>
	public ProjectLabelEntity Upsert(ProjectLabelEntity item)
	{
		ArgumentNullException.ThrowIfNull(item);

		var param = new { item.Color, item.Id, item.Name, item.OwnerId, item.ProjectId };
		using var connection = GetConnection();
		if (item.Id == 0)
		{
			// OUTPUT INSERTED.[Id] makes the generated key the scalar result, which is written
			// into the same item that is returned.
			item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectLabels] ([ProjectId], [Color], [Name], [OwnerId]) OUTPUT INSERTED.[Id] VALUES (@ProjectId, @Color, @Name, @OwnerId)", param);
		}
		else
		{
			// OwnerId and ProjectId are bound but not set by the update, so an existing label
			// keeps its owner and project.
			connection.Execute(@"UPDATE [dbo].[ProjectLabels] SET [Color] = @Color, [Name] = @Name WHERE [Id] = @Id", param);
		}

		return item;
	}

	/// <summary>
	/// As the single upsert, but Order is written too; each item on its own, with no transaction.
	/// </summary>
	public List<ProjectLabelEntity> Upsert(ICollection<ProjectLabelEntity> items)
	{
		var result = new List<ProjectLabelEntity>();
		// A null collection gives an empty list. If one item fails partway through the loop, the
		// items before it stay saved and keep their new ids.
		if (items == null)
		{
			return result;
		}

		foreach (var item in items)
		{
			var param = new { item.Color, item.Id, item.Name, item.OwnerId, item.ProjectId, item.Order };
			// A new connection is opened and disposed for every item.
			using var connection = GetConnection();
			if (item.Id == 0)
			{
				item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectLabels] ([ProjectId], [Color], [Name], [OwnerId], [Order]) OUTPUT INSERTED.[Id] VALUES (@ProjectId, @Color, @Name, @OwnerId, @Order)", param);
			}
			else
			{
				connection.Execute(@"UPDATE [dbo].[ProjectLabels] SET [Color] = @Color, [Name] = @Name, [Order] = @Order WHERE [Id] = @Id", param);
			}

			// The result holds the caller's own instances, changed in place, in input order.
			result.Add(item);
		}

		return result;
	}

	public List<ProjectLabelEntity> GetByProject(long projectId)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectLabelEntity>(Select + @" WHERE [ProjectId] = @projectId", new { projectId }).ToList();
	}

	public void Delete(long id)
	{
		using var connection = GetConnection();
		connection.Execute(@"DELETE FROM [dbo].[ProjectLabels] WHERE [Id] = @id", new { id });
	}

	/// <summary>
	/// The links of the project's labels go first, then the labels.
	/// </summary>
	public void DeleteByProjectId(long projectId)
	{
		using var connection = GetConnection();
		// Both deletes run in one batch, in one Execute call; the links are removed through the
		// join on label id, before their labels are.
		connection.Execute(@"DELETE ptl FROM [dbo].[ProjectTaskLabelLinks] ptl INNER JOIN [dbo].[ProjectLabels] pl ON ptl.[LabelId] = pl.[Id] WHERE pl.[ProjectId] = @projectId;
							DELETE FROM [dbo].[ProjectLabels] WHERE [ProjectId] = @projectId;", new { projectId });
	}

	/// <summary>
	/// A label linked to several of the entities comes once per link; labels without a link to them do not come.
	/// </summary>
	public List<ProjectLabelWithLinkView> GetWithLinks(ICollection<long> entityIds, EntityTypes type)
	{
		// An empty set returns an empty list without opening a connection.
		if (!entityIds.FastAny())
		{
			return new List<ProjectLabelWithLinkView>(0);
		}

		using var connection = GetConnection();
		return connection.Query<ProjectLabelWithLinkView>(@"SELECT pl.[Id], pl.[OwnerId], pl.[Name], pl.[Color], pl.[ProjectId], pl.[Order], ptll.[EntityId], ptll.[EntityType]
															FROM [dbo].[ProjectLabels] pl with(nolock)
															INNER JOIN [dbo].[ProjectTaskLabelLinks] ptll with(nolock) ON ptll.[LabelId] = pl.[Id]
															WHERE ptll.[EntityId] IN (SELECT [Id] FROM @EntityIds) AND ptll.[EntityType] = @type",
			new { EntityIds = entityIds.ToLongIds(x => x), type = (int)type }).ToList();
	}

	/// <summary>
	/// The project filter applies to task links only.
	/// </summary>
	public List<EntityLinkedLabel> GetLinksByIds(ICollection<long> entityIds, EntityTypes type, ICollection<long> projectIds = null)
	{
		if (!entityIds.FastAny())
		{
			return new List<EntityLinkedLabel>(0);
		}

		var conditions = new List<string> { @"ptll.[EntityId] IN (SELECT [Id] FROM @EntityIds)", @"ptll.[EntityType] = @type" };
		// For any entity type other than ProjectTask, projectIds is ignored and links from every
		// project are returned.
		if (projectIds.FastAny() && type == EntityTypes.ProjectTask)
		{
			conditions.Add(@"EXISTS (SELECT 1 FROM [dbo].[ProjectTasks] pt with(nolock) WHERE pt.[Id] = ptll.[EntityId] AND pt.[ProjectId] IN (SELECT [Id] FROM @ProjectIds))");
		}

		using var connection = GetConnection();
		// ProjectIds is bound even when no condition refers to it.
		return connection.Query<EntityLinkedLabel>($@"SELECT ptll.[LabelId], ptll.[EntityId] FROM [dbo].[ProjectTaskLabelLinks] ptll with(nolock) {SqlHelper.GetWhere(conditions)}",
			new { EntityIds = entityIds.ToLongIds(x => x), type = (int)type, ProjectIds = projectIds.ToLongIds(x => x) }).ToList();
	}

	public List<ProjectLabelEntity> GetByProject(ICollection<long> projectIds)
	{
		if (!projectIds.FastAny())
		{
			return new List<ProjectLabelEntity>(0);
		}

		using var connection = GetConnection();
		return connection.Query<ProjectLabelEntity>(Select + @" WHERE [ProjectId] IN (SELECT [Id] FROM @ProjectIds)", new { ProjectIds = projectIds.ToLongIds(x => x) }).ToList();
	}

	/// <summary>
	/// Only labels that are both in labelIds and in this project come back; ids that belong to
	/// another project are dropped.
	/// </summary>
	public List<ProjectLabelEntity> GetByProject(long projectId, ICollection<long> labelIds)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectLabelEntity>(Select + @" WHERE [Id] IN (SELECT [Id] FROM @LabelIds) AND [ProjectId] = @projectId",
			new { LabelIds = labelIds.ToLongIds(x => x), projectId }).ToList();
	}
}

/*
 * Stores links between labels and entities, each link holding an entity id, an entity type and a
 * label id. Save inserts only links whose Id is 0 and writes the new Id back, and links are
 * removed by id, by ids or by label. GetEntityIdsByLabels finds entities carrying any of the given
 * labels and returns all of their labels grouped by entity. Every method opens its own connection.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;

namespace Storage.Server.Dal.Impl.Projects;

/// <summary>
/// Labels put on project entities (tasks), on SQL Server.
/// </summary>
public sealed class ProjectTaskLabelLinkRepository : RepositoryBase, IProjectTaskLabelLinkRepository
{
	private const string Select = @"SELECT [Id], [EntityId], [EntityType], [LabelId] FROM [dbo].[ProjectTaskLabelLinks] with(nolock)";

	/// <summary>
	/// The database assigns the Id.
	/// </summary>
	private const string Insert = @"INSERT INTO [dbo].[ProjectTaskLabelLinks] ([EntityId], [EntityType], [LabelId]) OUTPUT INSERTED.[Id] VALUES (@EntityId, @EntityType, @LabelId)";

	public ProjectTaskLabelLinkRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	public void Delete(long id)
	{
		using var connection = GetConnection();
		connection.Execute(@"DELETE FROM [dbo].[ProjectTaskLabelLinks] WHERE [Id] = @id", new { id });
	}

	public void Delete(IEnumerable<long> ids)
	{
		if (!ids.FastAny())
			return;

		using var connection = GetConnection();
		// An empty or null-free empty sequence returns before any connection is opened.
		connection.Execute(@"DELETE FROM [dbo].[ProjectTaskLabelLinks] WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) });
	}

	public List<ProjectTaskLabelLinkEntity> GetByEntity(long entityId, EntityTypes type)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectTaskLabelLinkEntity>(Select + @" WHERE [EntityId] = @entityId AND [EntityType] = @type", new { entityId, type = (int)type }).ToList();
	}

	/// <summary>
	/// Items with Id 0 are inserted (the new Id written back), one by one with no transaction; the others come back
	/// unchanged.
	/// </summary>
	public List<ProjectTaskLabelLinkEntity> Save(IEnumerable<ProjectTaskLabelLinkEntity> items)
	{
		ArgumentNullException.ThrowIfNull(items);

		// Inserts run in sequence, so if one fails the earlier ones stay written.
		var itemsArray = items as ProjectTaskLabelLinkEntity[] ?? items.ToArray();
		var res = new List<ProjectTaskLabelLinkEntity>();
		foreach (var item in itemsArray)
		{
			res.Add(Save(item));
		}

		return res;
	}

	public ProjectTaskLabelLinkEntity Save(ProjectTaskLabelLinkEntity item)
	{
		ArgumentNullException.ThrowIfNull(item);

		// An Id of 0 marks a new link; a link with any other Id is returned without being written.
		if (item.Id == 0)
		{
			using var connection = GetConnection();
			// The new Id comes from OUTPUT INSERTED.[Id].
			item.Id = connection.ExecuteScalar<long>(Insert, new { item.EntityId, item.EntityType, item.LabelId });
		}

		return item;
	}

	public void DeleteByLabelId(long labelId)
	{
		using var connection = GetConnection();
		connection.Execute(@"DELETE FROM [dbo].[ProjectTaskLabelLinks] WHERE [LabelId] = @labelId", new { labelId });
	}

	/// <summary>
	/// Every entity carrying at least one of the labels (of the type), with all of its labels, ordered.
	/// </summary>
	public Dictionary<long, List<long>> GetEntityIdsByLabels(List<long> labelIds, EntityTypes type)
	{
		if (labelIds == null || labelIds.Count == 0)
			return new Dictionary<long, List<long>>();

		// The type narrows which entities qualify; every link row of a qualifying EntityId is then
		// returned.
		const string query = @"SELECT [EntityId], [LabelId] FROM [dbo].[ProjectTaskLabelLinks] with(nolock)
							WHERE [EntityId] IN (SELECT DISTINCT [EntityId] FROM [dbo].[ProjectTaskLabelLinks] with(nolock) WHERE [LabelId] IN (SELECT [Id] FROM @LabelIds) AND [EntityType] = @type)
							ORDER BY [EntityId], [LabelId]";

		using var connection = GetConnection();
		// The ORDER BY keeps each list sorted; for example, label 5 matching entity 10, which also
		// carries label 7, gives {10: [5, 7]}.
		return connection.Query<(long EntityId, long LabelId)>(query, new { LabelIds = labelIds.ToLongIds(x => x), type = (int)type })
			.GroupBy(x => x.EntityId)
			.ToDictionary(x => x.Key, x => x.Select(y => y.LabelId).ToList());
	}
}

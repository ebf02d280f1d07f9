using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.FlexibleTable;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;

namespace Storage.Server.Dal.Impl.Projects;

/// <summary>
/// Project attributes, their links to projects, options and per-task values, on SQL Server.
/// </summary>
public sealed class ProjectTaskAttributeRepository : RepositoryBase, IProjectTaskAttributeRepository
{
	/// <summary>
	/// Flexible-field attributes keep the flexible table's id as text in Name: they are hidden when that table is
	/// missing or deleted (@FlexibleField, @DeletedTable, see <see cref="WithVisibility"/>).
	/// </summary>
	private const string Visible = @"(pa.[Type] <> @FlexibleField OR (pa.[Type] = @FlexibleField AND ft.[Id] IS NOT NULL AND ft.[State] <> @DeletedTable))";

	private const string Select = @"SELECT pa.[Id], pa.[Name], pa.[ValueType], pa.[Hash], pa.[Type] FROM [dbo].[ProjectAttributes] pa with(nolock)
									LEFT JOIN [dbo].[FlexibleTables] ft with(nolock) ON pa.[Type] = @FlexibleField AND CAST(ft.[Id] AS nvarchar(50)) = pa.[Name]
									WHERE " + Visible;

	/// <summary>
	/// Per-task values with the same visibility rule; values of a hidden attribute are left out, not deleted.
	/// </summary>
	private const string SelectForByTask = @"SELECT ptav.[Id], ptav.[Value], ptav.[AttributeId], ptav.[TaskId], pa.[Name], pa.[ValueType], pa.[Type]
											FROM [dbo].[ProjectTaskAttributeValues] ptav with(nolock)
											INNER JOIN [dbo].[ProjectAttributes] pa with(nolock) ON pa.[Id] = ptav.[AttributeId]
											LEFT JOIN [dbo].[FlexibleTables] ft with(nolock) ON pa.[Type] = @FlexibleField AND CAST(ft.[Id] AS nvarchar(50)) = pa.[Name]
											WHERE " + Visible;

	private const string SelectLinks = @"SELECT pal.[Id], pal.[ProjectId], pal.[AttributeId], pal.[Values] AS [ValuesJson], pa.[Name], pa.[ValueType], pa.[Hash], pal.[ImageId], pal.[Order], pa.[Type]
										FROM [dbo].[ProjectAttributeLinks] pal with(nolock)
										INNER JOIN [dbo].[ProjectAttributes] pa with(nolock) ON pa.[Id] = pal.[AttributeId]";

	public ProjectTaskAttributeRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// Rewrites the values equal to the old one, of the attribute, in the project's tasks only.
	/// </summary>
	public void UpdateValue(long projectId, long attributeId, string odlValue, string newValue)
	{
		using var connection = GetConnection();
		connection.Execute(@"UPDATE [dbo].[ProjectTaskAttributeValues] SET [Value] = @newValue
							WHERE [TaskId] IN (SELECT [Id] FROM [dbo].[ProjectTasks] WHERE [ProjectId] = @projectId) AND [AttributeId] = @attributeId AND [Value] = @odlValue",
			new { projectId, odlValue, newValue, attributeId });
	}

	/// <summary>
	/// Moves the project's task values from one attribute to another.
	/// </summary>
	public void Update(long projectId, long oldAttributeId, long newAttributeId)
	{
		using var connection = GetConnection();
		connection.Execute(@"UPDATE [dbo].[ProjectTaskAttributeValues] SET [AttributeId] = @newAttributeId
							WHERE [TaskId] IN (SELECT [Id] FROM [dbo].[ProjectTasks] WHERE [ProjectId] = @projectId) AND [AttributeId] = @oldAttributeId",
			new { projectId, oldAttributeId, newAttributeId });
	}

	public List<ProjectAttributeLink> Get(long projectId, long? attributeId = null)
	{
		var pl = new List<string> { @"pal.[ProjectId] = @projectId", Visible };
		if (attributeId.HasValue)
			pl.Add(@"pal.[AttributeId] = @attributeId");

		using var connection = GetConnection();
		return connection.Query<ProjectAttributeLink>($@"{SelectLinks}
														LEFT JOIN [dbo].[FlexibleTables] ft with(nolock) ON pa.[Type] = @FlexibleField AND CAST(ft.[Id] AS nvarchar(50)) = pa.[Name]
														{SqlHelper.GetWhere(pl)}", WithVisibility(new { projectId, attributeId })).ToList();
	}

	public List<ProjectTaskAttribute> Get(long attributeId)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectTaskAttribute>(Select + @" AND pa.[Id] = @attributeId", WithVisibility(new { attributeId })).ToList();
	}

	/// <summary>
	/// The attribute of the same hash as Save would give the item.
	/// </summary>
	public ProjectTaskAttribute Get(ProjectTaskAttribute item)
	{
		ArgumentNullException.ThrowIfNull(item);

		using var connection = GetConnection();
		return connection.Query<ProjectTaskAttribute>(Select + @" AND pa.[Hash] = @hash", WithVisibility(new { hash = GetSha1Hash(item) })).FirstOrDefault();
	}

	/// <summary>
	/// The hash is the attribute's identity: a row is added only when none has it, and the Id of the row holding it
	/// is taken either way.
	/// </summary>
	public ProjectTaskAttribute Save(ProjectTaskAttribute item)
	{
		ArgumentNullException.ThrowIfNull(item);

		item.Hash = GetSha1Hash(item);
		using var connection = GetConnection();
		item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectAttributes] ([Name], [ValueType], [Hash], [Type])
												SELECT @Name, @ValueType, @Hash, @Type WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ProjectAttributes] pta WHERE pta.[Hash] = @Hash);
												SELECT TOP 1 pta.[Id] FROM [dbo].[ProjectAttributes] pta WHERE pta.[Hash] = @Hash;",
			new { item.Name, item.ValueType, item.Hash, item.Type });
		return item;
	}

	/// <summary>
	/// Name and value type, and the type when it is set and not Field.
	/// </summary>
	private static string GetSha1Hash(ProjectTaskAttribute item)
	{
		var s = $"{item.Name}_{item.ValueType}" + (item.Type != null && item.Type != ProjectAttributeType.Field ? $"_{item.Type}" : string.Empty);
		return StringHelper.GetSha1Hash(s);
	}

	/// <summary>
	/// Id 0 inserts; otherwise only the value changes.
	/// </summary>
	public ProjectTaskAttributeValue Save(ProjectTaskAttributeValue item)
	{
		ArgumentNullException.ThrowIfNull(item);

		var p = new { item.Id, item.Value, item.AttributeId, item.TaskId };
		using var connection = GetConnection();
		if (item.Id == 0)
		{
			item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectTaskAttributeValues] ([Value], [AttributeId], [TaskId]) OUTPUT INSERTED.[Id] VALUES (@Value, @AttributeId, @TaskId)", p);
		}
		else
		{
			connection.Execute(@"UPDATE [dbo].[ProjectTaskAttributeValues] SET [Value] = @Value WHERE [Id] = @Id", p);
		}

		return item;
	}

	/// <summary>
	/// The project's options of the attribute (of every attribute for an id of 0 or less).
	/// </summary>
	public List<ProjectAttributeLinkValue> GetOptions(long projectId, long attributeId)
	{
		var wl = new List<string> { @"[ProjectId] = @projectId" };
		if (attributeId > 0)
			wl.Add(@"[AttributeId] = @attributeId");

		using var connection = GetConnection();
		return connection.Query<ProjectAttributeLinkValue>($@"SELECT [Id], [Value], [AttributeId], [ProjectId], [Order], [Color], [ImageId] FROM [dbo].[ProjectAttributeOptions] with(nolock) {SqlHelper.GetWhere(wl)}",
			new { projectId, attributeId }).ToList();
	}

	public void DeleteOptions(ICollection<long> ids)
	{
		if (!ids.FastAny())
			return;

		using var connection = GetConnection();
		connection.Execute(@"DELETE FROM [dbo].[ProjectAttributeOptions] WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) });
	}

	/// <summary>
	/// Id 0 inserts; otherwise value, order, color and image change. Each item on its own, with no transaction.
	/// </summary>
	public List<ProjectAttributeLinkValue> Save(List<ProjectAttributeLinkValue> items)
	{
		ArgumentNullException.ThrowIfNull(items);

		foreach (var item in items)
		{
			var p = new { item.Id, item.Value, item.AttributeId, item.ProjectId, item.Order, item.Color, item.ImageId };
			using var connection = GetConnection();
			if (item.Id == 0)
			{
				item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectAttributeOptions] ([Value], [AttributeId], [ProjectId], [Order], [Color], [ImageId])
														OUTPUT INSERTED.[Id]
														VALUES (@Value, @AttributeId, @ProjectId, @Order, @Color, @ImageId)", p);
			}
			else
			{
				connection.Execute(@"UPDATE [dbo].[ProjectAttributeOptions] SET [Value] = @Value, [Order] = @Order, [Color] = @Color, [ImageId] = @ImageId WHERE [Id] = @Id", p);
			}
		}

		return items;
	}

	/// <summary>
	/// Id 0: the project's link to the attribute is updated when there is one (the Id then stays 0), else added.
	/// </summary>
	public ProjectAttributeLink Save(ProjectAttributeLink item)
	{
		ArgumentNullException.ThrowIfNull(item);

		var p = new { item.Id, item.ProjectId, item.AttributeId, Values = item.ValuesJson, item.ImageId, item.Order };
		using var connection = GetConnection();
		if (item.Id == 0)
		{
			item.Id = connection.ExecuteScalar<long>(@"UPDATE [dbo].[ProjectAttributeLinks] SET [Order] = @Order, [Values] = @Values, [ImageId] = @ImageId WHERE [ProjectId] = @ProjectId AND [AttributeId] = @AttributeId;
													INSERT INTO [dbo].[ProjectAttributeLinks] ([ProjectId], [AttributeId], [Values], [ImageId], [Order])
													OUTPUT INSERTED.[Id]
													SELECT @ProjectId, @AttributeId, @Values, @ImageId, @Order
													WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ProjectAttributeLinks] WHERE [ProjectId] = @ProjectId AND [AttributeId] = @AttributeId);", p);
		}
		else
		{
			connection.Execute(@"UPDATE [dbo].[ProjectAttributeLinks] SET [Order] = @Order, [Values] = @Values, [ImageId] = @ImageId, [ProjectId] = @ProjectId, [AttributeId] = @AttributeId WHERE [Id] = @Id", p);
		}

		return item;
	}

	public List<ProjectTaskAttributeValue> GetByTaskId(long taskId)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectTaskAttributeValue>(SelectForByTask + @" AND ptav.[TaskId] = @taskId", WithVisibility(new { taskId })).ToList();
	}

	/// <summary>
	/// Values of the tasks and attributes; an empty list drops its filter, both empty give nothing.
	/// </summary>
	public List<ProjectTaskAttributeValue> GetByTaskIds(ICollection<long> taskIds, ICollection<long> attributeIds)
	{
		if (!taskIds.Any() && !attributeIds.Any())
			return new List<ProjectTaskAttributeValue>();

		var where = new List<string>();
		var p = WithVisibility(new { });
		if (taskIds.Any())
		{
			where.Add(@"ptav.[TaskId] IN (SELECT [Id] FROM @TaskIds)");
			p.Add("@TaskIds", taskIds.ToLongIds(x => x));
		}

		if (attributeIds.Any())
		{
			where.Add(@"ptav.[AttributeId] IN (SELECT [Id] FROM @AttributeIds)");
			p.Add("@AttributeIds", attributeIds.ToLongIds(x => x));
		}

		using var connection = GetConnection();
		return connection.Query<ProjectTaskAttributeValue>(SelectForByTask + " AND " + SqlHelper.JoinWhere(where), p).ToList();
	}

	/// <summary>
	/// Every column of the value, attribute and flexible table rows, Dapper mapping them by name.
	/// </summary>
	public List<ProjectTaskAttributeValue> GetTaskAttributeValuesByAttributeId(long attributeId)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectTaskAttributeValue>(@"SELECT * FROM [dbo].[ProjectTaskAttributeValues] ptav with(nolock)
															INNER JOIN [dbo].[ProjectAttributes] pa with(nolock) ON pa.[Id] = ptav.[AttributeId]
															LEFT JOIN [dbo].[FlexibleTables] ft with(nolock) ON pa.[Type] = @FlexibleField AND CAST(ft.[Id] AS nvarchar(50)) = pa.[Name]
															WHERE " + Visible + @" AND ptav.[AttributeId] = @attributeId", WithVisibility(new { attributeId })).ToList();
	}

	/// <summary>
	/// With no flexible-table filter: links to deleted flexible tables come too.
	/// </summary>
	public List<ProjectAttributeLink> GetAttributesByNameType(string name, ProjectAttributeType type)
	{
		using var connection = GetConnection();
		return connection.Query<ProjectAttributeLink>(SelectLinks + @" WHERE pa.[Name] = @name AND pa.[Type] = @type", new { name, type = (int)type }).ToList();
	}

	/// <summary>
	/// The project's links and options of the attribute (of every attribute for an id of 0 or less); task values stay.
	/// </summary>
	public void Delete(long projectId, long attId)
	{
		var wl = new List<string> { @"[ProjectId] = @projectId" };
		if (attId > 0)
			wl.Add(@"[AttributeId] = @attributeId");

		var where = SqlHelper.GetWhere(wl);
		using var connection = GetConnection();
		connection.Execute($@"DELETE FROM [dbo].[ProjectAttributeLinks] {where}; DELETE FROM [dbo].[ProjectAttributeOptions] {where};", new { projectId, attributeId = attId });
	}

	public void DeleteValue(long taskId, long attId)
	{
		using var connection = GetConnection();
		connection.Execute(@"DELETE FROM [dbo].[ProjectTaskAttributeValues] WHERE [TaskId] = @taskId AND [AttributeId] = @attributeId", new { taskId, attributeId = attId });
	}

	/// <summary>
	/// The attribute's values equal to one of the given ones, in the tasks of every project.
	/// </summary>
	public void DeleteTaskAttributeValuesByAttributeIdAndValues(long attId, ICollection<string> values)
	{
		using var connection = GetConnection();
		connection.Execute(@"DELETE FROM [dbo].[ProjectTaskAttributeValues] WHERE [AttributeId] = @attributeId AND [Value] IN (SELECT [Id] FROM @Values)",
			new { attributeId = attId, Values = (values ?? Array.Empty<string>()).Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]") });
	}

	/// <summary>
	/// The parameters with the two of the visibility rule: the flexible-field attribute type and the deleted table state.
	/// </summary>
	private static DynamicParameters WithVisibility(object values)
	{
		var p = new DynamicParameters(values);
		p.Add("@FlexibleField", (int)ProjectAttributeType.FlexibleField);
		p.Add("@DeletedTable", (int)FlexibleTableState.Deleted);
		return p;
	}
}

using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;

namespace Storage.Server.Dal.Impl.Projects
{
	/// <summary>
	/// Task activity entries (comments, changes) and the user mentions found in them, on SQL Server.
	/// </summary>
	public sealed class ProjectTaskActivityRepository : RepositoryBase, IProjectTaskActivityRepository
	{
		private const string SelectMentions = @"SELECT [Id], [UserId], [TaskId], [EntityId], [EntityType], [ProjectId], [OwnerId] FROM [dbo].[ProjectUserMentions] with(nolock)";

		private const string Select = @"SELECT [Id], [HasAttachments], [Description], [Json], [ParentId], [AuthorId], [Type], [ProjectId], [TaskId], [Timestamp], [Updated] FROM [dbo].[ProjectTaskActivities] with(nolock)";

		public ProjectTaskActivityRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		public void DeleteMentions(ICollection<long> ids)
		{
			if (!ids.FastAny())
				return;

			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[ProjectUserMentions] WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) });
		}

		/// <summary>
		/// The mentions made inside the activities (ids of activities, matched against EntityId).
		/// </summary>
		public List<ProjectTaskMention> GetMentions(ICollection<long> ids)
		{
			if (!ids.FastAny())
				return new List<ProjectTaskMention>(0);

			using var connection = GetConnection();
			return connection.Query<ProjectTaskMention>(SelectMentions + @" WHERE [EntityId] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) }).ToList();
		}

		/// <summary>
		/// Id 0 inserts (the new Id written back); any other Id updates the project and the time of the mention.
		/// </summary>
		public ProjectTaskMention Save(ProjectTaskMention item)
		{
			ArgumentNullException.ThrowIfNull(item);

			var dp = new
			{
				item.Id,
				item.EntityId,
				EntityType = (int)item.EntityType,
				item.TaskId,
				item.ProjectId,
				item.OwnerId,
				item.UserId
			};

			using var connection = GetConnection();
			if (item.Id == 0)
			{
				item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectUserMentions] ([UserId], [TaskId], [EntityId], [EntityType], [ProjectId], [OwnerId])
														OUTPUT INSERTED.[Id]
														VALUES (@UserId, @TaskId, @EntityId, @EntityType, @ProjectId, @OwnerId)", dp);
			}
			else
			{
				connection.Execute(@"UPDATE [dbo].[ProjectUserMentions] SET [ProjectId] = @ProjectId, [Timestamp] = @Timestamp WHERE [Id] = @Id", dp);
			}

			return item;
		}

		/// <summary>
		/// Stamps the item now: a new row takes it as Timestamp, an update as Updated (with description and JSON only).
		/// </summary>
		public ProjectTaskActivity Save(ProjectTaskActivity item)
		{
			ArgumentNullException.ThrowIfNull(item);

			item.Timestamp = DateTime.UtcNow;
			var dp = new
			{
				item.Id,
				item.ParentId,
				item.Json,
				item.TaskId,
				item.ProjectId,
				item.HasAttachments,
				item.Description,
				item.AuthorId,
				Type = (int)item.Type,
				item.Timestamp
			};

			using var connection = GetConnection();
			if (item.Id == 0)
			{
				item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[ProjectTaskActivities] ([TaskId], [HasAttachments], [Description], [Json], [ParentId], [AuthorId], [Type], [ProjectId], [Timestamp])
														OUTPUT INSERTED.[Id]
														VALUES (@TaskId, @HasAttachments, @Description, @Json, @ParentId, @AuthorId, @Type, @ProjectId, @Timestamp)", dp);
			}
			else
			{
				connection.Execute(@"UPDATE [dbo].[ProjectTaskActivities] SET [Description] = @Description, [Json] = @Json, [Updated] = @Timestamp WHERE [Id] = @Id", dp);
			}

			return item;
		}

		/// <summary>
		/// The listed activities, else the task's; of the types when given. Newest first unless Ascending is asked.
		/// </summary>
		public List<ProjectTaskActivity> GetByRequest(ProjectTaskActivityRequest request)
		{
			ArgumentNullException.ThrowIfNull(request);

			var wheres = new List<string>();
			var dp = new DynamicParameters();
			dp.Add("@TaskId", request.TaskId);
			if (request.Ids.FastAny())
			{
				wheres.Add(@"[Id] IN (SELECT [Id] FROM @Ids)");
				dp.Add("@Ids", request.Ids.ToLongIds(x => x));
			}
			else
			{
				wheres.Add(@"[TaskId] = @TaskId");
			}

			if (request.Types.FastAny())
			{
				wheres.Add(@"[Type] IN (SELECT [Id] FROM @Types)");
				dp.Add("@Types", request.Types.ToLongIds(x => x));
			}

			var order = "DESC";
			if (request.SortOrder == SortMode.Ascending)
				order = "";

			using var connection = GetConnection();
			return connection.Query<ProjectTaskActivity>($@"{Select} {SqlHelper.GetWhere(wheres)} ORDER BY [Id] {order}", dp).ToList();
		}

		/// <summary>
		/// The project's mentions, then its activities, in one batch.
		/// </summary>
		public void DeleteProject(long projectId)
		{
			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[ProjectUserMentions] WHERE [ProjectId] = @projectId;
								DELETE FROM [dbo].[ProjectTaskActivities] WHERE [ProjectId] = @projectId;", new { projectId });
		}

		/// <summary>
		/// The activities and the mentions made in them, mentions first.
		/// </summary>
		public void Delete(ICollection<long> ids)
		{
			if (!ids.FastAny())
				return;

			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[ProjectUserMentions] WHERE [EntityId] IN (SELECT [Id] FROM @Ids);
								DELETE FROM [dbo].[ProjectTaskActivities] WHERE [Id] IN (SELECT [Id] FROM @Ids);", new { Ids = ids.ToLongIds(x => x) });
		}

		/// <summary>
		/// Every activity of the project, in no fixed order.
		/// </summary>
		public List<ProjectTaskActivity> GetByProjectId(long id)
		{
			using var connection = GetConnection();
			return connection.Query<ProjectTaskActivity>(Select + @" WHERE [ProjectId] = @id", new { id }).ToList();
		}

		public ProjectTaskActivity GetById(long id)
		{
			using var connection = GetConnection();
			return connection.Query<ProjectTaskActivity>(Select + @" WHERE [Id] = @id", new { id }).FirstOrDefault();
		}

		/// <summary>
		/// Touches only the attachment flag.
		/// </summary>
		public void UpdateHasAttachment(long id, bool has)
		{
			using var connection = GetConnection();
			connection.Execute(@"UPDATE [dbo].[ProjectTaskActivities] SET [HasAttachments] = @HasAttachments WHERE [Id] = @Id", new { Id = id, HasAttachments = has });
		}

		/// <summary>
		/// Sets only the description; Updated stays.
		/// </summary>
		public void UpdateDescription(long id, string description)
		{
			using var connection = GetConnection();
			connection.Execute(@"UPDATE [dbo].[ProjectTaskActivities] SET [Description] = @description WHERE [Id] = @id", new { id, description });
		}
	}
}

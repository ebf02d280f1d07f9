using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Projects;

namespace Storage.Server.Dal.Impl.Projects
{
	/// <summary>
	/// Files attached to projects and their entities, on SQL Server.
	/// </summary>
	public sealed class ProjectAttachmentRepository : RepositoryBase, IProjectAttachmentRepository
	{
		/// <summary>
		/// The inner join drops attachments whose file row is missing.
		/// </summary>
		private const string Select = @"SELECT pa.[Id], pa.[EntityId], pa.[FileId], pa.[EntityType], pa.[OwnerId], pa.[Name], pa.[Hash], pa.[ProjectId], pa.[Timestamp], pa.[Type], f.[MimeType], f.[Size], pa.[PreviewFileId]
										FROM [dbo].[ProjectAttachments] pa with(nolock)
										INNER JOIN [dbo].[Files] f with(nolock) ON f.[Id] = pa.[FileId]";

		public ProjectAttachmentRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		public List<ProjectAttachment> GetByProjectId(long id)
		{
			using var connection = GetConnection();
			return connection.Query<ProjectAttachment>(Select + @" WHERE pa.[ProjectId] = @id", new { id }).ToList();
		}

		/// <summary>
		/// Inserts the attachment unless one with the same hash exists (with no hash given, one made of entity, entity
		/// type and file), then takes the Id of the row holding that hash.
		/// </summary>
		public ProjectAttachment Save(ProjectAttachment item)
		{
			ArgumentNullException.ThrowIfNull(item);

			const string sql = @"INSERT INTO [dbo].[ProjectAttachments] ([ProjectId], [EntityId], [FileId], [EntityType], [OwnerId], [Name], [Hash], [Type], [PreviewFileId])
								SELECT @ProjectId, @EntityId, @FileId, @EntityType, @OwnerId, @Name, @Hash, @Type, @PreviewFileId
								WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ProjectAttachments] c WHERE c.[Hash] = @Hash);
								SELECT TOP 1 c.[Id] FROM [dbo].[ProjectAttachments] c WHERE c.[Hash] = @Hash;";

			if (string.IsNullOrEmpty(item.Hash))
			{
				item.Hash = StringHelper.GetSha1Hash(item.EntityId + "_" + item.EntityType + "_" + item.FileId);
			}

			using var connection = GetConnection();
			item.Id = connection.ExecuteScalar<long>(sql, new
			{
				item.FileId,
				item.Hash,
				item.EntityId,
				item.Name,
				EntityType = (int)item.EntityType,
				item.OwnerId,
				item.ProjectId,
				Type = (int)item.Type,
				item.PreviewFileId
			});
			return item;
		}

		public void UpdatePreviewField(long id, long previewFileId)
		{
			using var connection = GetConnection();
			connection.Execute(@"UPDATE [dbo].[ProjectAttachments] SET [PreviewFileId] = @PreviewFileId WHERE [Id] = @Id", new { Id = id, PreviewFileId = previewFileId });
		}

		public List<ProjectAttachment> GetByEntity(List<long> entityIds, EntityTypes entityType)
		{
			if (entityIds == null || entityIds.Count == 0)
			{
				return new List<ProjectAttachment>(0);
			}

			using var connection = GetConnection();
			return connection.Query<ProjectAttachment>(Select + @" WHERE pa.[EntityId] IN (SELECT [Id] FROM @EntityIds) AND pa.[EntityType] = @entityType",
				new { EntityIds = entityIds.ToLongIds(x => x), entityType = (int)entityType }).ToList();
		}

		/// <summary>
		/// Null when no attachment has this id, or when its file row is missing.
		/// </summary>
		public ProjectAttachment GetById(long id)
		{
			using var connection = GetConnection();
			return connection.Query<ProjectAttachment>(Select + @" WHERE pa.[Id] = @id", new { id }).FirstOrDefault();
		}

		public void Delete(long id)
		{
			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[ProjectAttachments] WHERE [Id] = @id", new { id });
		}

		public void DeleteByProjectId(long id)
		{
			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[ProjectAttachments] WHERE [ProjectId] = @id", new { id });
		}

		/// <summary>
		/// All attachments of one entity across projects; the file rows stay.
		/// </summary>
		public void Delete(long entityId, EntityTypes entityType)
		{
			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[ProjectAttachments] WHERE [EntityId] = @entityId AND [EntityType] = @entityType",
				new { entityId, entityType = (int)entityType });
		}
	}
}

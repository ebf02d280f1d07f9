using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Impl.Files
{
	public sealed partial class FileRepository
	{
		private const string SelectFile = @"SELECT [Id],[Name],[Status],[MimeType],[Json],[Size],[Description],[OwnerId],[ExternalId],[Timestamp],[AccessModifier],[DirectoryId],[StorageId],[IsEncrypted],[IsLocal]
			  FROM [dbo].[Files] with(nolock)";

		/// <summary>
		/// Marks the file as kept locally or not.
		/// </summary>
		public void UpdateIsLocal(long id, bool isLocal = false)
		{
			using (var connection = GetConnection())
			{
				connection.Execute("UPDATE [dbo].[Files] SET [IsLocal]=@isLocal WHERE [Id]=@id", new { id, isLocal }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// The files matching the options (see <see cref="Get(GetFileListOptions)"/>).
		/// </summary>
		public Task<IEnumerable<FileEntity>> GetByRequest(GetFileListOptions options)
		{
			return Task.FromResult<IEnumerable<FileEntity>>(Get(options));
		}

		/// <summary>
		/// Number of the files matching the options (see <see cref="Count"/>).
		/// </summary>
		public Task<long> GetCountAsync(GetFileListOptions options)
		{
			return Task.FromResult(Count(options));
		}

		/// <summary>
		/// The files with these ids; empty for no ids.
		/// </summary>
		public List<FileEntity> GetByIds(List<long> ids)
		{
			if (ids == null || ids.Count == 0)
				return new List<FileEntity>();

			using (var connection = GetConnection())
			{
				return connection.Query<FileEntity>(SelectFile + " WHERE [Id] IN (SELECT [Id] FROM @ids)", new { ids = ids.ToLongIds(x => x) }, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Moves the file to the target storage and records the move, only while the file is still as
		/// <paramref name="source"/> saw it and, for a migration task, while the task holds the lease
		/// and it and its parents still run; true when the file was moved.
		/// </summary>
		public bool TryCompleteMigration(FileEntity source, long targetStorageId, string externalId, string metadataJson, bool isEncrypted,
			long originalStorageId, string sourcePhysicalId, long? migrationTaskId = null, string leaseToken = null)
		{
			ArgumentNullException.ThrowIfNull(source);

			const string sql = @"DECLARE @moved TABLE ([Id] BIGINT);
				UPDATE [dbo].[Files] SET [StorageId] = @targetStorageId, [ExternalId] = @externalId, [Json] = @metadataJson, [IsEncrypted] = @isEncrypted, [IsLocal] = 0
				OUTPUT INSERTED.[Id] INTO @moved
				WHERE [Id] = @id
				  AND ([StorageId] = @sourceStorageId OR ([StorageId] IS NULL AND @sourceStorageId IS NULL))
				  AND ([ExternalId] = @sourceExternalId OR ([ExternalId] IS NULL AND @sourceExternalId IS NULL))
				  AND ([Json] = @sourceJson OR ([Json] IS NULL AND @sourceJson IS NULL))
				  AND ([DirectoryId] = @sourceDirectoryId OR ([DirectoryId] IS NULL AND @sourceDirectoryId IS NULL))
				  AND [Size] = @sourceSize AND [IsLocal] = @sourceIsLocal
				  AND (@migrationTaskId IS NULL OR EXISTS (
					SELECT 1 FROM [dbo].[Tasks] f WITH (HOLDLOCK)
					JOIN [dbo].[Tasks] u WITH (HOLDLOCK) ON u.[Id] = f.[ParentId]
					JOIN [dbo].[Tasks] p WITH (HOLDLOCK) ON p.[Id] = u.[ParentId]
					WHERE f.[Id] = @migrationTaskId AND f.[Status] = 2
					  AND JSON_VALUE(f.[Json], '$.LeaseToken') = @leaseToken
					  AND u.[Status] IN (1, 2) AND p.[Status] IN (1, 2)));
				INSERT INTO [dbo].[MigratedFiles] ([OriginalStorageId], [TargetStorageId], [MigratedFileId], [SourceExternalId], [SourceDirectoryId], [SourceIsFolder], [SourceIsLocal])
				SELECT @originalStorageId, @targetStorageId, [Id], @sourcePhysicalId, @sourceDirectoryId, @sourceIsFolder, @sourceIsLocal FROM @moved;
				SELECT COUNT(*) FROM @moved;";

			using (var connection = GetConnection())
			{
				var moved = connection.ExecuteScalar<int>(sql, new
				{
					id = source.Id,
					targetStorageId,
					externalId,
					metadataJson,
					isEncrypted,
					originalStorageId,
					sourcePhysicalId,
					sourceIsFolder = source.DirectoryId.HasValue,
					migrationTaskId,
					leaseToken,
					sourceStorageId = source.StorageId,
					sourceExternalId = source.ExternalId,
					sourceJson = source.Json,
					sourceDirectoryId = source.DirectoryId,
					sourceSize = source.Size,
					sourceIsLocal = source.IsLocal
				});
				return moved == 1;
			}
		}

		/// <summary>
		/// Up to <paramref name="limit"/> (1 to 500) of the owner's files above
		/// <paramref name="afterFileId"/> that are not in the target storage, by Id.
		/// </summary>
		public IReadOnlyList<FileEntity> GetMigrationFiles(long ownerId, long targetStorageId, long afterFileId, int limit)
		{
			const string sql = @"SELECT TOP (@limit) [Id],[Name],[Status],[MimeType],[Json],[Size],[Description],[OwnerId],[ExternalId],[Timestamp],[AccessModifier],[DirectoryId],[StorageId],[IsEncrypted],[IsLocal]
				FROM [dbo].[Files] with(nolock)
				WHERE [OwnerId] = @ownerId AND [Id] > @afterFileId AND ([StorageId] IS NULL OR [StorageId] <> @targetStorageId)
				ORDER BY [Id]";

			using (var connection = GetConnection())
			{
				return connection.Query<FileEntity>(sql, new { ownerId, targetStorageId, afterFileId, limit = Math.Clamp(limit, 1, 500) }).ToList();
			}
		}

		/// <summary>
		/// True when a file of the storage still points at the physical object: for a folder, a file
		/// in that directory with the folder-migration id (or the file itself with no external id);
		/// otherwise a file outside directories with that external id (or the file itself).
		/// </summary>
		public bool HasPhysicalReference(long storageId, long fileId, string externalId, long? directoryId, bool isFolder)
		{
			const string sql = @"SELECT CASE WHEN EXISTS (SELECT 1 FROM [dbo].[Files] f with(nolock)
				WHERE f.[StorageId] = @storageId AND
				((@isFolder = 1 AND f.[DirectoryId] = @directoryId AND
				  (f.[ExternalId] = 'folder-migration:' + @externalId OR
				   (f.[Id] = @fileId AND f.[ExternalId] IS NULL AND @externalId = CAST(@fileId AS NVARCHAR(40)))))
				 OR (@isFolder = 0 AND f.[DirectoryId] IS NULL AND
				  (f.[ExternalId] = @externalId OR (f.[ExternalId] IS NULL AND f.[Id] = @fileId))))) THEN 1 ELSE 0 END";

			using (var connection = GetConnection())
			{
				return connection.ExecuteScalar<bool>(sql, new { storageId, fileId, externalId, directoryId, isFolder });
			}
		}

		/// <summary>
		/// Ids of the storages that hold at least one file.
		/// </summary>
		public ICollection<long> GetContainsFilesInStorage()
		{
			const string sql = @"SELECT sc.[Id] FROM [dbo].[StorageConfigurations] sc with(nolock)
				WHERE EXISTS (SELECT 1 FROM [dbo].[Files] f with(nolock) WHERE f.[StorageId] = sc.[Id])";

			using (var connection = GetConnection())
			{
				return connection.Query<long>(sql).ToArray();
			}
		}

		/// <summary>
		/// Up to <paramref name="limit"/> ids above <paramref name="lastId"/> of files with no storage,
		/// by Id.
		/// </summary>
		public List<long> GetFilesWithoutStorageId(int limit, long lastId)
		{
			const string sql = "SELECT TOP (@limit) [Id] FROM [dbo].[Files] with(nolock) WHERE [StorageId] IS NULL AND [Id] > @lastId ORDER BY [Id]";

			using (var connection = GetConnection())
			{
				return connection.Query<long>(sql, new { limit, lastId }, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Deletes the files with these ids.
		/// </summary>
		public async Task DeleteBatchAsync(IEnumerable<long> ids, ISessionContext sessionContext)
		{
			var idArray = ids?.ToArray() ?? Array.Empty<long>();
			if (idArray.Length == 0)
				return;

			using (var connection = GetConnection())
			{
				await connection.ExecuteAsync("DELETE FROM [dbo].[Files] WHERE [Id] IN (SELECT [Id] FROM @ids)", new { ids = idArray.ToLongIds(x => x) }, commandType: CommandType.Text).ConfigureAwait(false);
			}
		}
	}
}

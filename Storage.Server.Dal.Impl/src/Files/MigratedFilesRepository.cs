/*
 * Keeps one row per migrated copy, holding the origin and target storages, the migrated file and
 * its source details. Add inserts a row and writes the new id back into the given object. The
 * reads filter by migrated file or by origin storage, and HasPendingSourceCopies reports whether
 * any row still names an origin. Delete removes a file's rows, optionally only for one origin, and
 * DeleteRecord removes a single row by id.
 */
using Dapper;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Impl.Files;

/// <summary>
/// Records of files copied from one storage to another during a storage migration.
/// </summary>
public sealed class MigratedFilesRepository : RepositoryBase, IMigratedFilesRepository
{
	/// <summary>
	/// This is the shared column list for every read. The nolock hint takes no shared locks, so a
	/// read may see rows that are not yet committed.
	/// </summary>
	private const string Select = @"SELECT [Id], [OriginalStorageId], [TargetStorageId], [MigratedFileId], [SourceExternalId], [SourceDirectoryId], [SourceIsFolder], [SourceIsLocal]
									FROM [dbo].[MigratedFiles] with(nolock)";

	public MigratedFilesRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	public MigratedFileInfo Add(MigratedFileInfo migratedFileInfo)
	{
		// Null input throws before any connection is taken.
		ArgumentNullException.ThrowIfNull(migratedFileInfo);

		const string insert = @"INSERT INTO [dbo].[MigratedFiles]
								([OriginalStorageId], [TargetStorageId], [MigratedFileId], [SourceExternalId], [SourceDirectoryId], [SourceIsFolder], [SourceIsLocal])
								OUTPUT INSERTED.[Id]
								VALUES (@OriginalStorageId, @TargetStorageId, @MigratedFileId, @SourceExternalId, @SourceDirectoryId, @SourceIsFolder, @SourceIsLocal)";

		using var connection = GetConnection();
		// OUTPUT INSERTED.[Id] returns the generated key as the single scalar. It is set on the
		// caller's object, and that same instance is returned.
		migratedFileInfo.Id = connection.ExecuteScalar<long>(insert, new
		{
			migratedFileInfo.OriginalStorageId,
			migratedFileInfo.TargetStorageId,
			migratedFileInfo.MigratedFileId,
			migratedFileInfo.SourceExternalId,
			migratedFileInfo.SourceDirectoryId,
			migratedFileInfo.SourceIsFolder,
			migratedFileInfo.SourceIsLocal
		});
		return migratedFileInfo;
	}

	public ICollection<MigratedFileInfo> GetByFileId(long migratedFileId)
	{
		using var connection = GetConnection();
		// A file may have several rows, so a list comes back, empty when there are none.
		return connection.Query<MigratedFileInfo>(Select + @" WHERE [MigratedFileId] = @MigratedFileId", new { MigratedFileId = migratedFileId }).ToList();
	}

	public ICollection<MigratedFileInfo> GetByOriginStorageId(long originStorageId)
	{
		using var connection = GetConnection();
		return connection.Query<MigratedFileInfo>(Select + @" WHERE [OriginalStorageId] = @OriginalStorageId", new { OriginalStorageId = originStorageId }).ToList();
	}

	/// <summary>
	/// True while any copy record still points at this origin storage.
	/// </summary>
	public bool HasPendingSourceCopies(long originStorageId)
	{
		const string sql = @"SELECT CASE WHEN EXISTS (SELECT 1 FROM [dbo].[MigratedFiles] with(nolock) WHERE [OriginalStorageId] = @originStorageId) THEN 1 ELSE 0 END";

		using var connection = GetConnection();
		return connection.ExecuteScalar<bool>(sql, new { originStorageId });
	}

	public ICollection<MigratedFileInfo> GetAll()
	{
		using var connection = GetConnection();
		return connection.Query<MigratedFileInfo>(Select).ToList();
	}

	/// <summary>
	/// Without originStorageId, every record of the file goes, across all origins; true when a row went.
	/// </summary>
	public bool Delete(long migratedFileId, long? originStorageId = null)
	{
		var sql = @"DELETE FROM [dbo].[MigratedFiles] WHERE [MigratedFileId] = @MigratedFileId";
		// The origin filter is appended only when a value is given. The parameter is always
		// passed, and a null value simply goes unused.
		if (originStorageId.HasValue)
		{
			sql += @" AND [OriginalStorageId] = @OriginalStorageId";
		}

		using var connection = GetConnection();
		return connection.Execute(sql, new { MigratedFileId = migratedFileId, OriginalStorageId = originStorageId }) > 0;
	}

	/// <summary>
	/// True only when exactly one row was deleted.
	/// </summary>
	public bool DeleteRecord(long id)
	{
		using var connection = GetConnection();
		// Unlike Delete, which accepts any positive count, this requires exactly one deleted row;
		// an unknown id gives false.
		return connection.Execute(@"DELETE FROM [dbo].[MigratedFiles] WHERE [Id] = @id", new { id }) == 1;
	}
}

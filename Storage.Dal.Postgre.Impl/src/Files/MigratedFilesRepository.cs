/*
 * Keeps records in the "MigratedFiles" table that tie a migrated file id to the storage it came
 * from and the storage it went to, along with details of the source item. Callers add records and
 * read them by migrated file id, by original storage or all at once. They can also ask whether an
 * original storage still has any records, and delete records by file id or by record id. Each
 * method opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files;

public class MigratedFilesRepository : RepositoryBase, IMigratedFilesRepository
{
    private const string Insert = """
									INSERT INTO public."MigratedFiles"
										("OriginalStorageId", "TargetStorageId", "MigratedFileId", "SourceExternalId", "SourceDirectoryId", "SourceIsFolder", "SourceIsLocal")
									VALUES (:OriginalStorageId, :TargetStorageId, :MigratedFileId, :SourceExternalId, :SourceDirectoryId, :SourceIsFolder, :SourceIsLocal)
									RETURNING "Id"
									""";

    private const string Select = """
									SELECT "Id", "OriginalStorageId", "TargetStorageId", "MigratedFileId", "SourceExternalId", "SourceDirectoryId", "SourceIsFolder", "SourceIsLocal" FROM public."MigratedFiles"
									""";

    private const string DeleteByMigratedFileId = "DELETE FROM public.\"MigratedFiles\" WHERE \"MigratedFileId\" = :MigratedFileId ";

    public MigratedFilesRepository(IConnectionProvider connectionProvider) : base(connectionProvider, Server.Dal.ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Inserts the record and stores the database-generated Id, read from RETURNING, on the passed
    /// instance, which is then returned.
    /// </summary>
    public MigratedFileInfo Add(MigratedFileInfo migratedFileInfo)
    {
        ArgumentNullException.ThrowIfNull(migratedFileInfo);

        var parameters = new
        {
            migratedFileInfo.OriginalStorageId,
            migratedFileInfo.TargetStorageId,
            migratedFileInfo.MigratedFileId,
            migratedFileInfo.SourceExternalId,
            migratedFileInfo.SourceDirectoryId,
            migratedFileInfo.SourceIsFolder,
            migratedFileInfo.SourceIsLocal
        };

        using var connection = GetConnection();
        migratedFileInfo.Id = connection.ExecuteScalar<long>(Insert, parameters);
        return migratedFileInfo;
    }

    public ICollection<MigratedFileInfo> GetByFileId(long migratedFileId)
    {
        var sql = $"""
				   {Select}
				   WHERE "MigratedFileId" = :MigratedFileId;
				   """;

        using var connection = GetConnection();
        return connection.Query<MigratedFileInfo>(sql, new { MigratedFileId = migratedFileId })
            .ToList();
    }

    public ICollection<MigratedFileInfo> GetByOriginStorageId(long originStorageId)
    {
        var sql = $"""
				   {Select}
				   WHERE "OriginalStorageId" = :OriginalStorageId;
				   """;

        using var connection = GetConnection();
        return connection.Query<MigratedFileInfo>(sql, new { OriginalStorageId = originStorageId })
            .ToList();
    }

    /// <summary>
    /// True when at least one record still names originStorageId as its original storage.
    /// </summary>
    public bool HasPendingSourceCopies(long originStorageId)
    {
        const string sql = """
                           SELECT EXISTS (SELECT 1 FROM public."MigratedFiles" WHERE "OriginalStorageId" = :originStorageId)
                           """;

        using var connection = GetConnection();
        return connection.ExecuteScalar<bool>(sql, new { originStorageId });
    }

    /// <summary>
    /// Reads every record with no filter or ordering.
    /// </summary>
    public ICollection<MigratedFileInfo> GetAll()
    {
        using var connection = GetConnection();
        return connection.Query<MigratedFileInfo>(Select)
            .ToList();
    }

    /// <summary>
    /// Deletes all records for the migrated file id, limited to one original storage when
    /// originStorageId is given. Returns true if at least one row was removed.
    /// </summary>
    public bool Delete(long migratedFileId, long? originStorageId = null)
    {
        var sql = DeleteByMigratedFileId;

        if (originStorageId.HasValue)
        {
            // The base statement ends in a space, so this condition joins it without needing a
            // separator.
            sql += """
				   AND "OriginalStorageId" = :OriginalStorageId
				   """;
        }

        var parameters = new
        {
            MigratedFileId = migratedFileId,
            OriginalStorageId = originStorageId
        };

        using var connection = GetConnection();
        return connection.Execute(sql, parameters) > 0;
    }

    /// <summary>
    /// Returns true only when exactly one row with this Id was deleted; a missing Id gives false.
    /// </summary>
    public bool DeleteRecord(long id)
    {
        const string sql = """
						   DELETE FROM public."MigratedFiles" WHERE "Id" = :id
						   """;

        using var connection = GetConnection();
        return connection.Execute(sql, new { id }) == 1;
    }
}

/*
 * Reads and writes rows of the Postgres "Files" table through Dapper, and every public method
 * opens its own connection from the inherited provider and disposes it before returning.
 * GetByRequest and GetCountAsync build their filters with the same GetConditions helper, so a page
 * and its total count use the same conditions and parameters. Save and Update both go through
 * UpdateInternal, which chooses INSERT or UPDATE by whether Id is zero and writes a new Id back
 * into the entity. For migration, GetMigrationFiles pages through files by Id, and
 * TryCompleteMigration moves a row only if it still matches the snapshot the caller read, logging
 * the move in the same statement. Delete and DeleteBatchAsync remove lifetime records before the
 * file rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files;

/// <summary>
/// Sealed Dapper repository for file rows, bound to the StorageServerConnection connection through
/// RepositoryBase.
/// </summary>
public sealed class FileRepository : RepositoryBase, IFileRepository
{
    /// <summary>
    /// Used only by the two delete methods, to drop the File-type lifetime records of the deleted
    /// ids.
    /// </summary>
    private readonly IEntityLifetimeRepository _entityLifetimeRepository;

    public FileRepository(IConnectionProvider connectionProvider, IEntityLifetimeRepository entityLifetimeRepository) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
        _entityLifetimeRepository = entityLifetimeRepository;
    }
    
    /// <summary>
    ///  Отвечает за обновление статуса локального хранения файла
    /// </summary>
    /// <param name="id">Id файла</param>
    /// <param name="isLocal">Хранится ли файл локально</param>
    public void UpdateIsLocal(long id, bool isLocal = false)
    {
        // Because isLocal defaults to false, a call with only an id marks the file as not local;
        // an unknown id updates zero rows and raises no error.
        const string query = $@"UPDATE public.""Files"" SET ""IsLocal""=:IsLocal
	  WHERE ""Id""=:id;";
        var param = new { id, isLocal };

        using var connection = GetConnection();
        connection.Execute(query, param, commandType: CommandType.Text);
    }
    
    /// <summary>
    ///  Отвечает за обновление ownerid для файлов
    /// </summary>
    /// <param name="ids">Список Id файлов</param>
    /// <param name="userId">Id юзера</param>
    public void UpdateOwners(List<long> ids, long userId)
    {
        // Only an empty list returns early, which keeps "IN ()" out of the SQL; a null list
        // reaches string.Join and throws ArgumentNullException.
        if (ids is { Count: 0 })
            return;

        // Only userId is bound; the ids are written straight into the text, so [3, 7] becomes IN
        // (3,7).
        var query = $@"UPDATE public.""Files"" SET ""OwnerId""=:userId
	  WHERE ""Id"" IN ({string.Join(",", ids)});";
        var param = new { userId };

        using var connection = GetConnection();
        connection.Execute(query, param, commandType: CommandType.Text);
    }

    /// <summary>
    ///  Получить список объектов
    /// </summary>
    /// <param name="options">Параметры запроса</param>
    /// <returns>Список</returns>
    public async Task<IEnumerable<FileEntity>> GetByRequest(GetFileListOptions options)
    {
        // A page of files is assembled from filter conditions, a sort column and direction, and a
        // LIMIT/OFFSET written into the SQL text.
        ArgumentNullException.ThrowIfNull(options);

        var conditions = GetConditions(options, out var param);
        // An offset of zero leaves out OFFSET entirely; Count 20 with Offset 40 gives LIMIT (20)
        // OFFSET 40.
        string limit;
        if (options.Offset == 0)
            limit = $@" LIMIT ({options.Count})";
        else limit = $@"LIMIT ({options.Count}) OFFSET {options.Offset}";
        
        // Descending is the default. Only a SortOrder of exactly 0 clears it, and an empty
        // direction sorts ascending in Postgres; null or any other value keeps DESC.
        var order = "DESC";
        if (options.SortOrder is not null && options.SortOrder == 0)
            order = "";

        var joins = string.Empty;
        var field = "f.\"Id\"";
        // Enum.Parse throws ArgumentException for a name that isn't in DocumentSortField. A parsed
        // value the switch doesn't list keeps the default f."Id" sort.
        if (!string.IsNullOrEmpty(options.SortField))
            switch (Enum.Parse<DocumentSortField>(options.SortField))
            {
                case DocumentSortField.User:
                    // Sorting by user needs the owner's contact name, hence the two joins. LEFT
                    // JOIN keeps files that have no owner or contact, and their null names sort
                    // last ascending and first descending.
                    joins = " LEFT JOIN public.\"Users\" u " +
                            " on u.\"Id\"=f.\"OwnerId\"" +
                            " LEFT JOIN public.\"Contacts\" c" +
                            "   on c.\"Id\"=u.\"ContactId\" ";
                    field = "c.\"FullName\"";
                    break;
                // Edited and Created both map to the Timestamp column, so they give the same
                // order.
                case DocumentSortField.Edited:
                    field = "f.\"Timestamp\"";
                    break;
                case DocumentSortField.Created:
                    field = "f.\"Timestamp\"";
                    break;
                case DocumentSortField.Id:
                    field = "f.\"Id\"";
                    break;
                case DocumentSortField.Name:
                    field = "f.\"Name\"";
                    break;
                case DocumentSortField.Size:
                    field = "f.\"Size\"";
                    break;
                case DocumentSortField.MimeType:
                    field = "f.\"MimeType\"";
                    break;
            }

        var where = SqlHelper.GetWhere(conditions, " AND ");
        
        // The joins add no columns to the select list, so every row still maps onto FileEntity
        // whatever the sort.
        var query = $@"SELECT  f.""Id"" ,f.""Name"" ,f.""Status"" ,f.""MimeType"" ,f.""Json"" ,f.""Size"" ,f.""Description"" ,f.""OwnerId"" ," +
                    $@"f.""ExternalId"" ,f.""Timestamp"",f.""AccessModifier"",f.""DirectoryId"",f.""StorageId"",f.""IsEncrypted"",f.""IsLocal"" " +
                    $@"FROM public.""Files"" as f  {joins} {where} ORDER BY {field} {order} {limit}";

        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        
        // Dapper buffers QueryAsync results by default, so the rows are read before the connection
        // is disposed.
        return await connection.QueryAsync<FileEntity>(query, param, commandType: CommandType.Text).ConfigureAwait(false);
    }

    /// <inheritdoc /> 
    public List<FileEntity> GetByIds(List<long> ids)
    {
        // A null or empty list returns a new empty list without touching the database.
        if (ids == null || ids.Count == 0)
            return new List<FileEntity>();

        const string query = @"
			SELECT f.""Id""
				  ,f.""Name""
				  ,f.""Status""
				  ,f.""MimeType""
				  ,f.""Json""
				  ,f.""Size""
				  ,f.""Description""
				  ,f.""OwnerId""
				  ,f.""ExternalId""
				  ,f.""Timestamp""
				  ,f.""AccessModifier""
				  ,f.""DirectoryId""
				  ,f.""StorageId""
				  ,f.""IsEncrypted""
				  ,f.""IsLocal""
			FROM public.""Files"" f
			WHERE f.""Id"" = ANY(:ids)";

        // An array is sent as a Postgres array for ANY(:ids). A duplicated id still yields its row
        // once, because ANY tests each row against the whole array.
        var param = new { ids = ids.ToArray() };

        using var connection = GetConnection();
        return connection.Query<FileEntity>(query, param, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// Builds the WHERE fragments and the parameter bag shared by the list and count queries. Owner
    /// and id filters are written into the text; only the text search is bound.
    /// </summary>
    private static List<string> GetConditions(GetFileListOptions options, out DynamicParameters param)
    {
        var conditions = new List<string>();

        param = new DynamicParameters();
        param.Add(":offset", options.Offset);
        param.Add(":limit", options.Count);

        // Фильтр по Owner
        if (options.User is not null)
            conditions.Add($@"""OwnerId"" = {options.User.Id} AND ""DirectoryId"" is null");
        
        // Фильтр по Ids (если нужен)
        if (options.Ids is not null && options.Ids.Count > 0)
        {
            var ids = string.Join(",", options.Ids);
            conditions.Add($@"f.""Id"" IN ({ids})");
        }

        if (!string.IsNullOrWhiteSpace(options.Query))
        {
            // The search term is wrapped for a substring match, so "rep" binds as "%rep%" and is
            // checked against both Name and Description. Postgres LIKE is case-sensitive.
            param.Add(":query", $"%{options.Query}%");
            conditions.Add(@"(f.""Name"" LIKE :query OR f.""Description"" LIKE :query)");
        }
        
        return conditions;
    }

    /// <inheritdoc />
    public async Task<long> GetCountAsync(GetFileListOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        
        var conditions = GetConditions(options, out var param);

        var where = SqlHelper.GetWhere(conditions, " AND ");

        // No joins are added here, but the alias f must stay because the shared conditions refer
        // to f."Id", f."Name" and f."Description".
        var query = @$"SELECT COUNT(f.""Id"") FROM public.""Files"" AS f  {where}";

        const CommandType type = CommandType.Text;
        using var connection = await GetConnectionAsync().ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<long>(query, param, commandType: type).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public List<FileEntity> Save(List<FileEntity> items, bool isTemporary = false)
    {
        ArgumentNullException.ThrowIfNull(items);

        // One connection serves every item and items are written one after another without a
        // transaction. An exception midway leaves earlier items written, and new items already
        // carry their assigned Ids.
        using var connection = GetConnection();
        foreach (var item in items)
        {
            UpdateInternal(item, connection);
        }

        return items;
    }

    /// <inheritdoc />
    public void UpdateDirectory(long id, long directoryId)
    {
        // Moves one file into a directory by id; a missing id updates zero rows.
        const string sql = $@"UPDATE public.""Files"" SET ""DirectoryId""=:DirectoryId
	  WHERE ""Id""=:Id;";

        var param = new
        {
            DirectoryId = directoryId,
            Id = id
        };

        using var connection = GetConnection();
        connection.Execute(sql, param, commandType: CommandType.Text);
    }

    /// <summary>
    /// Shared write path: an Id of 0 inserts a new row, and any other Id overwrites the existing
    /// row.
    /// </summary>
    private static void UpdateInternal(FileEntity entity, IDbConnection connection)
    {
        const string sqlNew = @"INSERT INTO public.""Files"" (""Name"" ,""Status"" ,""MimeType"" ,""Json"" ,""Size""  ,""Description""  ,""OwnerId"" ,""ExternalId"" ,""DirectoryId"" ,""AccessModifier"" ,""StorageId"" ,""IsEncrypted"" ,""IsLocal"" ) 
 VALUES (:Name ,:Status ,:MimeType ,:Json ,:Size ,:Description ,:OwnerId  ,:ExternalId ,:DirectoryId ,:AccessModifier ,:StorageId ,:IsEncrypted, :IsLocal) RETURNING ""Id"";";

        const string sqlUpdate = @"UPDATE public.""Files""  SET ""Name""=:Name ,""Status""=:Status ,""MimeType""=:MimeType ,""Json""=:Json ,""Size""=:Size ,""Description""=:Description ,""OwnerId""=:OwnerId  ,""ExternalId""=:ExternalId,""DirectoryId""=:DirectoryId ,""AccessModifier""=:AccessModifier ,""IsEncrypted""=:IsEncrypted, ""StorageId"" = :StorageId WHERE ""Id""=:Id;";

        var param = new
        {
            Id = entity.Id,
            Status = entity.Status,
            MimeType = entity.MimeType,
            Name = !string.IsNullOrWhiteSpace(entity.Name) && entity.Name.Length > 500 ? entity.Name[..500] : entity.Name,
            ExternalId = entity.ExternalId,
            Json = string.IsNullOrEmpty(entity.Json) ? "{}" : entity.Json,
            Size = entity.Size,
            Description = !string.IsNullOrWhiteSpace(entity.Description) && entity.Description.Length > 500 ? entity.Description[..500] : entity.Description,
            OwnerId = entity.OwnerId,
            AccessModifier = entity.AccessModifier,
            DirectoryId = entity.DirectoryId,
            StorageId = entity.StorageId,
            entity.IsEncrypted,
            entity.IsLocal,
        };

        // RETURNING "Id" gives the generated key, which is written back into the caller's entity
        // so later updates target that row.
        if (entity.Id == 0)
        {
            entity.Id = connection.ExecuteScalar<long>(sqlNew, param, commandType: CommandType.Text);
            return;
        }

        // The UPDATE does not set IsLocal or Timestamp, so those columns keep their stored values
        // on this path; IsLocal changes go through UpdateIsLocal or TryCompleteMigration.
        connection.Execute(sqlUpdate, param, commandType: CommandType.Text);
    }

    /// <inheritdoc />
    public void Update(FileEntity fileEntity)
    {
        // Single-entity form of Save with the same insert-or-update rule.
        ArgumentNullException.ThrowIfNull(fileEntity);

        using var connection = GetConnection();
        UpdateInternal(fileEntity, connection);
    }

    /// <inheritdoc />
    public bool TryCompleteMigration(
        FileEntity source,
        long targetStorageId,
        string? externalId,
        string? metadataJson,
        bool isEncrypted,
        long originalStorageId,
        string sourcePhysicalId,
        long? migrationTaskId = null,
        string? leaseToken = null)
    {
        // Compare-and-set on the row the caller read. The UPDATE matches only while StorageId,
        // ExternalId, Json, DirectoryId, Size and IsLocal still equal the source values, and IS
        // NOT DISTINCT FROM makes NULL equal NULL. The INSERT into "MigratedFiles" reads from the
        // CTE, so a log row exists only when the move happened, and both run as one statement. If
        // Json changed after the source was read, moved is empty, affected is 0 and the result is
        // false.
        ArgumentNullException.ThrowIfNull(source);

        using var connection = GetConnection();
        var affected = connection.Execute(
            """
            WITH moved AS (UPDATE public."Files" SET "StorageId" = :targetStorageId,
            "ExternalId" = :externalId, "Json" = :metadataJson, "IsEncrypted" = :isEncrypted,
            "IsLocal" = false
            WHERE "Id" = :id AND "StorageId" IS NOT DISTINCT FROM :sourceStorageId
            AND "ExternalId" IS NOT DISTINCT FROM :sourceExternalId
            AND "Json" IS NOT DISTINCT FROM :sourceJson
            AND "DirectoryId" IS NOT DISTINCT FROM :sourceDirectoryId
            AND "Size" = :sourceSize AND "IsLocal" = :sourceIsLocal
            AND (:migrationTaskId IS NULL OR EXISTS (
                SELECT 1 FROM public."Tasks" f
                JOIN public."Tasks" u ON u."Id" = f."ParentId"
                JOIN public."Tasks" p ON p."Id" = u."ParentId"
                WHERE f."Id" = :migrationTaskId AND f."Status" = 2
                  AND f."Json"::jsonb->>'LeaseToken' = :leaseToken
                  AND u."Status" IN (1, 2) AND p."Status" IN (1, 2)
                FOR SHARE OF f, u, p)) RETURNING "Id")
            INSERT INTO public."MigratedFiles" ("OriginalStorageId", "TargetStorageId", "MigratedFileId",
                "SourceExternalId", "SourceDirectoryId", "SourceIsFolder", "SourceIsLocal")
            SELECT :originalStorageId, :targetStorageId, "Id", :sourcePhysicalId,
                :sourceDirectoryId, :sourceIsFolder, :sourceIsLocal FROM moved
            """,
            new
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
        // Execute reports the rows inserted by the outer INSERT, which is one per moved file.
        return affected == 1;
    }

    /// <summary>A bounded page of the owner's files that are not in the target storage.</summary>
    public IReadOnlyList<FileEntity> GetMigrationFiles(long ownerId, long targetStorageId, long afterFileId, int limit)
    {
        // Keyset paging: pass the last Id of the previous page as afterFileId. IS DISTINCT FROM
        // also returns files with a null StorageId. The limit is clamped to 1..500, so 0 becomes 1
        // and 2000 becomes 500.
        const string sql = """
            SELECT * FROM public."Files"
            WHERE "OwnerId" = :ownerId AND "Id" > :afterFileId
            AND "StorageId" IS DISTINCT FROM :targetStorageId
            ORDER BY "Id" LIMIT :limit
            """;
        using var connection = GetConnection();
        return connection.Query<FileEntity>(sql, new
        {
            ownerId,
            targetStorageId,
            afterFileId,
            limit = Math.Clamp(limit, 1, 500)
        }).ToList();
    }

    /// <summary>
    /// Tests whether any row in the storage still points at the same physical object. A folder
    /// matches a row in that directory whose ExternalId is "folder-migration:" plus externalId, or
    /// the row itself with a null ExternalId when externalId is its id as text, such as fileId 42
    /// with "42". A non-folder matches a row outside any directory by ExternalId, or by Id when
    /// ExternalId is null. With isFolder true and a null directoryId, the equality never holds and
    /// the result is false.
    /// </summary>
    public bool HasPhysicalReference(
        long storageId,
        long fileId,
        string externalId,
        long? directoryId,
        bool isFolder)
    {
        const string sql = """
            SELECT EXISTS (SELECT 1 FROM public."Files" f
            WHERE f."StorageId" = :storageId AND
            ((:isFolder AND f."DirectoryId" = :directoryId AND
             (f."ExternalId" = 'folder-migration:' || :externalId OR
              (f."Id" = :fileId AND f."ExternalId" IS NULL AND :externalId = CAST(:fileId AS text))))
             OR (NOT :isFolder AND f."DirectoryId" IS NULL AND
              (f."ExternalId" = :externalId OR
               (f."ExternalId" IS NULL AND f."Id" = :fileId)))) LIMIT 1)
            """;
        using var connection = GetConnection();
        return connection.ExecuteScalar<bool>(sql, new { storageId, fileId, externalId, directoryId, isFolder });
    }

    public bool ContainsFilesInStorage(long storageId)
    {
        // A storage id of 0 is rejected with an ArgumentException before any query runs.
        if (storageId == 0)
            throw new ArgumentException(null, nameof(storageId));

        var query = @"SELECT EXISTS (SELECT 1 FROM public.""Files"" WHERE ""StorageId"" = :storageId LIMIT 1)";

        using var connection = GetConnection();
        return connection.ExecuteScalar<bool>(query, new { storageId });
    }
    
    /// <summary>
    ///  Получить все Id хранилищь
    /// </summary>
    /// <returns>Список Id</returns>
    public ICollection<long> GetContainsFilesInStorage()
    {
        // Returns the ids of storage configurations that have at least one file. Files whose
        // StorageId matches no configuration do not appear.
        const string query = @"SELECT sc.""Id""
				  FROM public.""StorageConfigurations"" sc
				  WHERE EXISTS (
				    SELECT 1 FROM public.""Files"" f
				    WHERE f.""StorageId""=sc.""Id""
					GROUP BY f.""StorageId"" LIMIT 1
				  )";

        using var connection = GetConnection();
        return connection.Query<long>(query, null, null, true, null, null).ToArray();
    }
    
    /// <inheritdoc />
    public List<long> GetFilesWithoutStorageId(int limit, long lastId)
    {
        // Keyset page of files with no storage assigned: pass the last returned Id as lastId. Both
        // numbers are written into the text, and a limit of 0 returns nothing.
        var query = $@"SELECT ""Id"" FROM public.""Files"" " +
                    $@"WHERE ""StorageId"" IS NULL AND ""Id"" > {lastId} " +
                    $@"ORDER BY ""Id""  " +
                    $@"LIMIT {limit}";

        using var connection = GetConnection();
        return connection.Query<long>(query, null, null, true, null, CommandType.Text).ToList();
    }

    /// <inheritdoc />
    public ICollection<long> GetFilesByStorageId(long storageId, int? limit)
    {
        // A null limit returns every id in the storage in ascending order. The trailing spaces
        // keep the appended LIMIT separate from ORDER BY.
        var query = $@"SELECT ""Id"" FROM public.""Files"" " +
                    $@"WHERE ""StorageId"" = {storageId} " +
                    $@"ORDER BY ""Id""  ";

        if (limit.HasValue)
            query += $@"LIMIT {limit}";

        using var connection = GetConnection();
        return connection.Query<long>(query, null, null, true, null, CommandType.Text).ToList();
    }

    /// <inheritdoc />
    public void UpdateStorage(List<long> ids, long storageId)
    {
        // A null or empty list does nothing. unnest expands the bound array into rows for the IN
        // test.
        if (ids is null || ids.Count == 0)
            return;

        const string sql = @"UPDATE public.""Files"" SET ""StorageId""=:storageId WHERE ""Id"" IN (SELECT unnest(:ids))";

        var param = new
        {
            storageId,
            ids
        };

        using var connection = GetConnection();
        connection.Execute(sql, param, commandType: CommandType.Text);
    }

    /// <inheritdoc />
    public FileEntity? Get(long id)
    {
        // Returns null when no row has the id.
        using var connection = GetConnection();
        return connection.QueryFirstOrDefault<FileEntity>(
            @"SELECT ""Id"" ,""Name"" ,""Status"" ,""MimeType"" ,""Json"" ,""Size"" ,""Description"" ,""OwnerId"" ,""ExternalId"" ,""Timestamp"" ,""AccessModifier"",""DirectoryId"" ,""StorageId"" ,""IsEncrypted"" ,""IsLocal"" FROM public.""Files""  where ""Id""=:id LIMIT 1", new { id });
    }

    /// <inheritdoc />
    public bool Delete(long id, ISessionContext? sessionContext = null)
    {
        // The lifetime records are deleted first, on their own repository. They are gone even when
        // the file delete then affects no rows, which returns false.
        _entityLifetimeRepository.DeleteLifetime(EntityTypeRepository.File, id);
        using var connection = GetConnection(sessionContext);
        return connection.Execute(@"DELETE FROM public.""Files"" WHERE ""Id""=:id", new { id }, commandType: CommandType.Text) > 0;
    }

    public async Task DeleteBatchAsync(IEnumerable<long> ids, ISessionContext sessionContext)
    {
        // A null sequence is treated as empty and returns without any database call.
        var idArray = ids?.ToArray() ?? Array.Empty<long>();
        if (idArray.Length == 0)
            return;

        // Delete lifetime records first
        await _entityLifetimeRepository
            .DeleteLifetimeItemsAsync(EntityTypeRepository.File, idArray)
            .ConfigureAwait(false);
        
        using var connection = GetConnection(sessionContext);
        await connection.ExecuteAsync(
            @"DELETE FROM public.""Files"" WHERE ""Id"" = ANY(:ids)",
            new { ids = idArray },
            commandType: CommandType.Text
        ).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public IEnumerable<FileEntity> GetByDocument(long documentId)
    {
        // Collects the files of every version of a document; a file referenced by several versions
        // appears once per version row.
        using var connection = GetConnection();
        const string sql = @"SELECT f.""Id"",f.""Name"",f.""Status"",f.""MimeType"",f.""Json"",f.""Size"",f.""Description"",f.""OwnerId"",f.""ExternalId""," +
          @"f.""Timestamp"",f.""AccessModifier"",f.""DirectoryId"",f.""StorageId"" ,f.""IsEncrypted"" ,f.""IsLocal"" FROM public.""DocumentVersions"" dv " +
          @" JOIN public.""Files"" f ON f.""Id"" = dv.""FileId"" " +
          @" WHERE dv.""DocumentId"" = @docId";
        return connection.Query<FileEntity>(sql, new { docId = documentId }, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    ///  Получить файлы по Id хранилища
    /// </summary>
    /// <param name="storageId">Id хранилища</param>
    /// <returns>Список файлов</returns>
    public IEnumerable<FileEntity> GetFilesByStorageId(long storageId)
    {
        using var connection = GetConnection();
        // Full rows for one storage, unlike the overload above that returns only ids.
        const string sql = @"SELECT ""Id"" ,""Name"" ,""Status"" ,""MimeType"" ,""Json"" ,""Size"" ,""Description"" ,""OwnerId"" ,""ExternalId"" ,""Timestamp"" ,""AccessModifier"",""DirectoryId"" ,""StorageId"" ,""IsEncrypted"" ,""IsLocal"" FROM public.""Files"" WHERE ""StorageId"" = :storageId";
        return connection.Query<FileEntity>(sql, new { storageId }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Получить количество файлов в хранилище
    /// </summary>
    /// <param name="storageId">Id хранилища</param>
    /// <returns>Количество файлов в указанном хранилище</returns>
    public int CountFilesByStorageId(long storageId)
    {
        // The count is converted to int on return.
        const string sql = @"SELECT COUNT(*) " +
                           @" FROM public.""Files"" WHERE ""StorageId"" = :StorageId";

        using var connection = GetConnection();
        return connection.ExecuteScalar<int>(sql, new { StorageId = storageId });
    }
}

/*
 * Stores and reads rows of the PostgreSQL table "StorageConfigurations" through Dapper, with both
 * synchronous and asynchronous variants that each open and dispose their own connection. Save and
 * SaveAsync choose between INSERT and UPDATE by whether Id is 0. The default configuration is
 * found in two ways: by the name "default" (GetDefaultStorageConfiguration and the guard in
 * Delete) and by the "IsDefault" column (GetDefaultAsync and ResetDefault). Delete asks the file
 * repository whether the configuration still holds files before removing the row.
 */
using System.Data;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Consts;

namespace Storage.Dal.Postgre.Impl.Files;

public sealed class StorageConfigurationRepository
    : RepositoryBase, IStorageConfigurationRepository
{
    /// <summary>
    /// Consulted only by Delete, to refuse removing a configuration that still holds files.
    /// </summary>
    private readonly IFileRepository _fileRepository;

    /// <summary>
    /// Statement texts for the table; Insert and Update match the SQL that Save and SaveAsync write
    /// inline.
    /// </summary>
    internal static class Sql
    {
        internal const string Select = """

            SELECT "Id","Name" ,"Status" ,"Json","Type", "IsEnabled", "MigrationTaskId", "OwnerId","IsDefault" FROM public."StorageConfigurations"

            """;

        /// <summary>
        /// Leaves MigrationTaskId and IsDefault to the table, and RETURNING yields the new Id as a
        /// scalar.
        /// </summary>
        internal const string Insert = """

            INSERT INTO public."StorageConfigurations" ("Name" ,"Status" ,"Json" ,"Type", "IsEnabled", "OwnerId")
            VALUES (:Name ,:Status ,:Json , :Type, :IsEnabled, :OwnerId ) RETURNING "Id";

            """;

        /// <summary>
        /// Writes every column except Id and IsDefault, so saving never changes which configuration
        /// is the default.
        /// </summary>
        internal const string Update = """

            UPDATE public."StorageConfigurations"
            SET "Name"=:Name ,"Status"=:Status ,"Json"=:Json ,"Type"=:Type, "IsEnabled"=:IsEnabled, "MigrationTaskId"=:MigrationTaskId, "OwnerId"=:OwnerId
            WHERE "Id"=:Id;

            """;

        internal const string DeleteById = "DELETE FROM public.\"StorageConfigurations\" WHERE \"Id\"=:Id;";
    }

    public StorageConfigurationRepository(
        IConnectionProvider connectionProvider,
        IFileRepository fileRepository)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
        _fileRepository = fileRepository;
    }

    /// <summary>
    /// Returns null when no row has that name. The token is used only while opening the connection;
    /// the query itself is not given it.
    /// </summary>
    public async Task<StorageConfiguration> GetAsync(string name, CancellationToken cancellationToken = default(CancellationToken))
    {
        string selectByNameQuery = """

            SELECT "Id","Name" ,"Status" ,"Json","Type", "IsEnabled", "MigrationTaskId", "OwnerId","IsDefault" FROM public."StorageConfigurations"
             WHERE "Name" = :name
            """;
        using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QueryFirstOrDefaultAsync<StorageConfiguration>(selectByNameQuery, new { name }, commandType: CommandType.Text).ConfigureAwait(false);
    }

    /// <summary>
    /// Selects by the IsDefault flag and returns null when no row has it. With no ORDER BY, the row
    /// chosen when several are flagged is not fixed.
    /// </summary>
    public async Task<StorageConfiguration> GetDefaultAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string selectDefaultQuery = """

            SELECT "Id","Name" ,"Status" ,"Json","Type", "IsEnabled", "MigrationTaskId", "OwnerId","IsDefault" FROM public."StorageConfigurations"
             WHERE "IsDefault" = true;
            """;
        return await connection.QueryFirstOrDefaultAsync<StorageConfiguration>(selectDefaultQuery, commandType: CommandType.Text).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every row in no set order; the token again covers only opening the connection.
    /// </summary>
    public async Task<IEnumerable<StorageConfiguration>> GetAllAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        string query = $$"""

            SELECT "Id","Name" ,"Status" ,"Json","Type", "IsEnabled", "MigrationTaskId", "OwnerId","IsDefault" FROM public."StorageConfigurations"

            """;
        return await connection.QueryAsync<StorageConfiguration>(query, commandType: CommandType.Text).ConfigureAwait(false);
    }

    public async Task<StorageConfiguration> GetStorageConfigurationByIdAsync(
        long storageConfigId,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        string selectByIdQuery = """

            SELECT "Id","Name" ,"Status" ,"Json","Type", "IsEnabled", "MigrationTaskId", "OwnerId","IsDefault" FROM public."StorageConfigurations"
             WHERE "Id" = :storageConfigId
            """;
        // CommandDefinition carries the cancellation token into query execution as well as into
        // the connection open.
        return await connection.QueryFirstOrDefaultAsync<StorageConfiguration>(new CommandDefinition(selectByIdQuery, new { storageConfigId }, cancellationToken: cancellationToken, commandType: CommandType.Text)).ConfigureAwait(false);
    }

    /// <summary>
    /// The parameter object is built before the insert, so its Id is 0 then; Type is cast to int,
    /// so the enum is stored as its number. An update with an Id that matches no row changes
    /// nothing and raises no error.
    /// </summary>
    public async Task<StorageConfiguration> SaveAsync(StorageConfiguration item, CancellationToken cancellationToken = default(CancellationToken))
    {
        ArgumentNullException.ThrowIfNull(item, "item");
        var param = new
        {
            item.Id,
            item.Status,
            item.Name,
            item.Json,
            Type = (int)item.Type,
            item.IsEnabled,
            item.MigrationTaskId,
            item.OwnerId
        };
        using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        if (item.Id == 0)
        {
            // ExecuteScalarAsync reads the single value from RETURNING and stores it as the item's
            // new Id.
            item.Id = await connection.ExecuteScalarAsync<long>(
                """

                INSERT INTO public."StorageConfigurations" ("Name" ,"Status" ,"Json" ,"Type", "IsEnabled", "OwnerId")
                VALUES (:Name ,:Status ,:Json , :Type, :IsEnabled, :OwnerId ) RETURNING "Id";

                """, param).ConfigureAwait(false);
        }
        else
        {
            await connection.ExecuteAsync(
                """

                UPDATE public."StorageConfigurations"
                SET "Name"=:Name ,"Status"=:Status ,"Json"=:Json ,"Type"=:Type, "IsEnabled"=:IsEnabled, "MigrationTaskId"=:MigrationTaskId, "OwnerId"=:OwnerId
                WHERE "Id"=:Id;

                """, param).ConfigureAwait(false);
        }
        return item;
    }

    /// <summary>
    /// Builds the statement as SELECT + optional WHERE + ORDER BY + OFFSET/LIMIT. A null request
    /// returns all rows ordered by name, ascending. Example: LikeName "arch", Offset 20, Limit 10
    /// gives WHERE "Name" ILIKE '%arch%' ORDER BY "Name" OFFSET 20 LIMIT 10.
    /// </summary>
    public IEnumerable<StorageConfiguration> GetAll(StorageConfigurationRequest request)
    {
        // Any sort mode other than Evbera or Desc is replaced with Evbera on the caller's request
        // object; Desc is written after ORDER BY as DESC, Evbera as nothing (ascending).
        if (request != null && request.SortMode is not (Storage.Server.Contracts.SortMode.Evbera or Storage.Server.Contracts.SortMode.Desc))
        {
            request.SortMode = Storage.Server.Contracts.SortMode.Evbera;
        }
        string query = $"""

            SELECT "Id","Name" ,"Status" ,"Json","Type", "IsEnabled", "MigrationTaskId", "OwnerId","IsDefault" FROM public."StorageConfigurations"

            """;
        string where = String.Empty;
        string orderBy = $""" ORDER BY "Name" {(request?.SortMode == Storage.Server.Contracts.SortMode.Desc ? "DESC" : "")}""";
        string limitOffset = String.Empty;
        var queryParams = new
        {
            Limit = request?.Limit,
            Offset = request?.Offset,
            LikeName = request?.LikeName == null ? null : $"%{request.LikeName}%"
        };
        if (request?.LikeName != null)
        {
            where = $""" WHERE "Name" ILIKE :LikeName""";
        }
        // OFFSET is written before LIMIT; PostgreSQL accepts either order.
        if (request?.Offset != null)
        {
            limitOffset += $" OFFSET :Offset";
        }
        if (request?.Limit != null)
        {
            limitOffset += $" LIMIT :Limit";
        }
        // Each part starts with a space or is empty, so the pieces can be joined without
        // separators.
        string sqlCount = query + where + orderBy + limitOffset;
        using IDbConnection connection = GetConnection();
        return connection.Query<StorageConfiguration>(sqlCount, queryParams);
    }

    /// <summary>
    /// Synchronous lookup by Id; it returns null when no row has that Id, and Delete relies on
    /// this.
    /// </summary>
    public StorageConfiguration GetStorageConfigurationById(long storageConfigId)
    {
        string selectByIdQuery = """

            SELECT "Id","Name" ,"Status" ,"Json","Type", "IsEnabled", "MigrationTaskId", "OwnerId","IsDefault" FROM public."StorageConfigurations"
             WHERE "Id" = :storageConfigId
            """;
        using IDbConnection connection = GetConnection();
        return connection.QueryFirstOrDefault<StorageConfiguration>(selectByIdQuery, new { storageConfigId }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Same insert-or-update choice as SaveAsync. A null, empty or whitespace-only name is rejected
    /// with a business-logic ApiException before any connection opens.
    /// </summary>
    public StorageConfiguration Save(StorageConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration, "configuration");
        if (String.IsNullOrWhiteSpace(configuration.Name))
        {
            throw new ApiException(ApiStatusCode.BusinessLogicError, "Storage configuration name is required");
        }
        var param = new
        {
            configuration.Id,
            configuration.Status,
            configuration.Name,
            configuration.Json,
            Type = (int)configuration.Type,
            configuration.IsEnabled,
            configuration.MigrationTaskId,
            configuration.OwnerId
        };
        using IDbConnection connection = GetConnection();
        if (configuration.Id == 0)
        {
            configuration.Id = connection.ExecuteScalar<long>(
                """

                INSERT INTO public."StorageConfigurations" ("Name" ,"Status" ,"Json" ,"Type", "IsEnabled", "OwnerId")
                VALUES (:Name ,:Status ,:Json , :Type, :IsEnabled, :OwnerId ) RETURNING "Id";

                """, param);
        }
        else
        {
            connection.Execute(
                """

                UPDATE public."StorageConfigurations"
                SET "Name"=:Name ,"Status"=:Status ,"Json"=:Json ,"Type"=:Type, "IsEnabled"=:IsEnabled, "MigrationTaskId"=:MigrationTaskId, "OwnerId"=:OwnerId
                WHERE "Id"=:Id;

                """, param);
        }
        return configuration;
    }

    /// <summary>
    /// Checks run in this order: a missing row returns false; the row named "default" throws; a row
    /// that still has files throws; only then is the row deleted.
    /// </summary>
    public bool Delete(long storageConfigId)
    {
        // The lookup returns null when no row has the Id; nothing is deleted then and the result
        // is false.
        StorageConfiguration storageConfig = GetStorageConfigurationById(storageConfigId);
        if (storageConfig == null)
        {
            return false;
        }
        // The protected default is identified by name, not by the IsDefault column, so a flagged
        // row under another name passes this check.
        if (storageConfig.Name == "default")
        {
            throw new ApiException(ApiStatusCode.BusinessLogicError, "Default storage can not be deleted.");
        }
        if (_fileRepository.ContainsFilesInStorage(storageConfigId))
        {
            throw new ApiException(ApiStatusCode.BusinessLogicError, "Storage \"" + storageConfig.Name + "\" contains files.");
        }
        using IDbConnection connection = GetConnection();
        try
        {
            // True only when exactly one row was removed. Any exception during the delete also
            // yields false, the same result as a missing row.
            return connection.Execute("DELETE FROM public.\"StorageConfigurations\" WHERE \"Id\"=:Id;", new { id = storageConfigId }, null, null, CommandType.Text) == 1;
        }
        catch
        {
            return false;
        }
    }

    public StorageConfiguration GetStorageConfigurationByName(string storageConfigName)
    {
        // Unlike GetAsync, a blank name throws here instead of querying; an unknown name returns
        // null.
        if (String.IsNullOrWhiteSpace(storageConfigName))
        {
            throw new ArgumentException("Storage config name can not be null or empty or white spaces", "storageConfigName");
        }
        string selectByNameQuery = """

            SELECT "Id","Name" ,"Status" ,"Json","Type", "IsEnabled", "MigrationTaskId", "OwnerId","IsDefault" FROM public."StorageConfigurations"
             WHERE "Name" = :storageConfigName
            """;
        using IDbConnection connection = GetConnection();
        return connection.QueryFirstOrDefault<StorageConfiguration>(selectByNameQuery, new { storageConfigName }, commandType: CommandType.Text);
    }

    public StorageConfiguration GetDefaultStorageConfiguration()
    {
        // Finds the default by the name "default", not by the IsDefault flag that GetDefaultAsync
        // reads.
        return GetStorageConfigurationByName("default");
    }

    public async Task ResetDefault(long id, CancellationToken cancellationToken = default(CancellationToken))
    {
        using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        var test = new { id = id };
        // Both statements go in one command: the first clears IsDefault on every row, the second
        // sets it on the row with the given Id. If no row has that Id, no row is left flagged as
        // default.
        await connection.ExecuteAsync("UPDATE public.\"StorageConfigurations\" SET \"IsDefault\"=false;UPDATE public.\"StorageConfigurations\" SET \"IsDefault\"=true  where \"Id\"=:id", test).ConfigureAwait(false);
    }
}

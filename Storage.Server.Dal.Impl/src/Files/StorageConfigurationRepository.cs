using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Impl.Files;

/// <summary>
/// The file storages of the server (rows of [dbo].[StorageConfigurations]) on SQL Server.
/// </summary>
public sealed class StorageConfigurationRepository : RepositoryBase, IStorageConfigurationRepository
{
	private const string Select = @"SELECT [Id], [Name], [Status], [Json], [Type], [IsEnabled], [MigrationTaskId], [OwnerId], [IsDefault] FROM [dbo].[StorageConfigurations] with(nolock)";

	/// <summary>
	/// A new row takes the column defaults for MigrationTaskId and IsDefault.
	/// </summary>
	private const string Insert = @"INSERT INTO [dbo].[StorageConfigurations] ([Name], [Status], [Json], [Type], [IsEnabled], [OwnerId])
									OUTPUT INSERTED.[Id]
									VALUES (@Name, @Status, @Json, @Type, @IsEnabled, @OwnerId)";

	/// <summary>
	/// An update never touches IsDefault: that goes through ResetDefault only.
	/// </summary>
	private const string Update = @"UPDATE [dbo].[StorageConfigurations]
									SET [Name] = @Name, [Status] = @Status, [Json] = @Json, [Type] = @Type, [IsEnabled] = @IsEnabled, [MigrationTaskId] = @MigrationTaskId, [OwnerId] = @OwnerId
									WHERE [Id] = @Id";

	private readonly IFileRepository _fileRepository;

	public StorageConfigurationRepository(IFileRepository fileRepository) : base(ConstsRepositories.StorageServerConnection)
	{
		_fileRepository = fileRepository;
	}

	/// <summary>
	/// Null when no row has this name.
	/// </summary>
	public async Task<StorageConfiguration> GetAsync(string name, CancellationToken cancellationToken = default)
	{
		using var connection = GetConnection();
		return await connection.QueryFirstOrDefaultAsync<StorageConfiguration>(new CommandDefinition(Select + @" WHERE [Name] = @name", new { name }, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>
	/// The row flagged IsDefault (GetDefaultStorageConfiguration looks the row up by the name "default").
	/// </summary>
	public async Task<StorageConfiguration> GetDefaultAsync(CancellationToken cancellationToken = default)
	{
		using var connection = GetConnection();
		return await connection.QueryFirstOrDefaultAsync<StorageConfiguration>(new CommandDefinition(Select + @" WHERE [IsDefault] = 1", cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	public async Task<IEnumerable<StorageConfiguration>> GetAllAsync(CancellationToken cancellationToken = default)
	{
		using var connection = GetConnection();
		return await connection.QueryAsync<StorageConfiguration>(new CommandDefinition(Select, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	public async Task<StorageConfiguration> GetStorageConfigurationByIdAsync(long storageConfigId, CancellationToken cancellationToken = default)
	{
		using var connection = GetConnection();
		return await connection.QueryFirstOrDefaultAsync<StorageConfiguration>(new CommandDefinition(Select + @" WHERE [Id] = @storageConfigId", new { storageConfigId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>
	/// Id 0 inserts and writes the new Id back onto the item; any other Id updates.
	/// </summary>
	public async Task<StorageConfiguration> SaveAsync(StorageConfiguration item, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(item, nameof(item));
		var param = GetParameters(item);
		using var connection = GetConnection();
		if (item.Id == 0)
		{
			item.Id = await connection.ExecuteScalarAsync<long>(new CommandDefinition(Insert, param, cancellationToken: cancellationToken)).ConfigureAwait(false);
		}
		else
		{
			await connection.ExecuteAsync(new CommandDefinition(Update, param, cancellationToken: cancellationToken)).ConfigureAwait(false);
		}

		return item;
	}

	/// <summary>
	/// Sorted by name in the request's sort mode (any mode but Evbera and Desc becomes Evbera; Desc is put after
	/// ORDER BY as DESC, Evbera as nothing); name part, offset and limit when given. A null request returns every row.
	/// </summary>
	public IEnumerable<StorageConfiguration> GetAll(StorageConfigurationRequest request)
	{
		if (request != null && request.SortMode is not (Storage.Server.Contracts.SortMode.Evbera or Storage.Server.Contracts.SortMode.Desc))
		{
			request.SortMode = Storage.Server.Contracts.SortMode.Evbera;
		}

		var where = request?.LikeName != null ? @" WHERE [Name] LIKE @LikeName" : string.Empty;
		var page = string.Empty;
		if (request?.Offset != null || request?.Limit != null)
		{
			page = request.Limit != null ? @" OFFSET ISNULL(@Offset, 0) ROWS FETCH NEXT @Limit ROWS ONLY" : @" OFFSET @Offset ROWS";
		}

		var queryParams = new
		{
			Limit = request?.Limit,
			Offset = request?.Offset,
			LikeName = request?.LikeName == null ? null : $"%{request.LikeName}%"
		};

		var direction = request?.SortMode == Storage.Server.Contracts.SortMode.Desc ? "DESC" : string.Empty;
		using var connection = GetConnection();
		return connection.Query<StorageConfiguration>($@"{Select}{where} ORDER BY [Name] {direction}{page}", queryParams).ToList();
	}

	public StorageConfiguration GetStorageConfigurationById(long storageConfigId)
	{
		using var connection = GetConnection();
		return connection.QueryFirstOrDefault<StorageConfiguration>(Select + @" WHERE [Id] = @storageConfigId", new { storageConfigId });
	}

	/// <summary>
	/// Unlike SaveAsync, a configuration without a name is refused.
	/// </summary>
	public StorageConfiguration Save(StorageConfiguration configuration)
	{
		ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
		if (string.IsNullOrWhiteSpace(configuration.Name))
		{
			throw new ApiException(ApiStatusCode.BusinessLogicError, "Storage configuration name is required");
		}

		var param = GetParameters(configuration);
		using var connection = GetConnection();
		if (configuration.Id == 0)
		{
			configuration.Id = connection.ExecuteScalar<long>(Insert, param);
		}
		else
		{
			connection.Execute(Update, param);
		}

		return configuration;
	}

	/// <summary>
	/// The storage named "default" and a storage that still holds files are refused; true when one row went, false
	/// on a database error.
	/// </summary>
	public bool Delete(long storageConfigId)
	{
		var storageConfig = GetStorageConfigurationById(storageConfigId);
		if (storageConfig.Name == "default")
		{
			throw new ApiException(ApiStatusCode.BusinessLogicError, "Default storage can not be deleted.");
		}

		if (_fileRepository.ContainsFilesInStorage(storageConfigId))
		{
			throw new ApiException(ApiStatusCode.BusinessLogicError, "Storage \"" + storageConfig.Name + "\" contains files.");
		}

		using var connection = GetConnection();
		try
		{
			return connection.Execute(@"DELETE FROM [dbo].[StorageConfigurations] WHERE [Id] = @Id", new { Id = storageConfigId }) == 1;
		}
		catch
		{
			return false;
		}
	}

	public StorageConfiguration GetStorageConfigurationByName(string storageConfigName)
	{
		if (string.IsNullOrWhiteSpace(storageConfigName))
		{
			throw new ArgumentException("Storage config name can not be null or empty or white spaces", nameof(storageConfigName));
		}

		using var connection = GetConnection();
		return connection.QueryFirstOrDefault<StorageConfiguration>(Select + @" WHERE [Name] = @storageConfigName", new { storageConfigName });
	}

	public StorageConfiguration GetDefaultStorageConfiguration()
	{
		return GetStorageConfigurationByName("default");
	}

	/// <summary>
	/// Clears the flag on every row and sets it on this one, in one batch.
	/// </summary>
	public async Task ResetDefault(long id, CancellationToken cancellationToken = default)
	{
		using var connection = GetConnection();
		await connection.ExecuteAsync(new CommandDefinition(@"UPDATE [dbo].[StorageConfigurations] SET [IsDefault] = 0;
															UPDATE [dbo].[StorageConfigurations] SET [IsDefault] = 1 WHERE [Id] = @id;", new { id }, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>
	/// Type goes as its number, as the column stores it.
	/// </summary>
	private static object GetParameters(StorageConfiguration item) => new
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
}

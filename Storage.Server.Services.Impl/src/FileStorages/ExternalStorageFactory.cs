/*
 * Maps storage configuration rows to file and folder storage services and moves file content from
 * local storage into one of them. Every public getter resolves a configuration through
 * GetConfigurationAsync or GetDefaultConfigurationAsync. It then calls GetFileStorage or
 * GetFolderStorage, which build one service per configuration id and cache it in a concurrent
 * dictionary. SyncSingleFileAsync combines these with the file repository and the local storage
 * factory. It reads the local copy, saves it through the resolved storage, and then rewrites the
 * file row. The cached default and the cached services are shared by all callers, so the class is
 * written to be used concurrently.
 */
using System.Collections.Concurrent;
using System.Globalization;
using FileStorage.Core;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Encryption;
using Storage.Server.Services.FileStorages;

namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// Gives the file and folder storage of a storage configuration (table StorageConfigurations).
/// Each configuration keeps its files in a folder of its own, "external/&lt;id&gt;" under the file
/// storage root; the S3 and file servers the configurations name are not reached from here.
/// A configuration of an encrypted type is wrapped in the encryption services. The default
/// configuration is looked up once and kept until <see cref="ResetDefault"/>.
/// </summary>
public sealed class ExternalStorageFactory : IExternalStorageFactory
{
    private const string ExternalFolder = "external";

    private readonly IStorageConfigurationRepository _storageConfigurationRepository;
    private readonly IFileLocalStorageFactory _fileLocalStorageFactory;
    private readonly IFileRepository _fileRepository;
    private readonly IStreamEncryptionService _streamEncryptionService;
    private readonly IStorageEncryptionPolicy _encryptionPolicy;
    private readonly ILogger<ExternalStorageFactory> _logger;
    private readonly string _rootDirectory;
    /// <summary>
    /// Keyed by configuration id. Nothing here ever removes an entry, so a service keeps the
    /// directory and encryption choice of the configuration it was first built from.
    /// </summary>
    private readonly ConcurrentDictionary<long, IPersistFileStorageService> _fileStorages = new();
    /// <summary>
    /// Kept apart from _fileStorages, so one id can have both a file service and a folder service.
    /// </summary>
    private readonly ConcurrentDictionary<long, IPersistFolderStorageService> _folderStorages = new();
    /// <summary>
    /// Admits one caller at a time, so concurrent first calls to GetDefaultConfigurationAsync make
    /// a single repository lookup instead of one each.
    /// </summary>
    private readonly SemaphoreSlim _defaultLock = new(1, 1);
    /// <summary>
    /// Null until a default lookup finds a configuration, and null again after ResetDefault. It is
    /// read without the lock as a fast path.
    /// </summary>
    private StorageConfiguration _default;

    /// <summary>
    /// Delegates with a freshly constructed FileStorageSettings, so the root comes from that type's
    /// default RootDirectory.
    /// </summary>
    public ExternalStorageFactory(
        IStorageConfigurationRepository storageConfigurationRepository,
        IFileLocalStorageFactory fileLocalStorageFactory,
        IFileRepository fileRepository,
        IStreamEncryptionService streamEncryptionService,
        IStorageEncryptionPolicy encryptionPolicy,
        ILogger<ExternalStorageFactory> logger)
        : this(storageConfigurationRepository, fileLocalStorageFactory, fileRepository, streamEncryptionService, encryptionPolicy, logger,
            new FileStorageSettings())
    {
    }

    public ExternalStorageFactory(
        IStorageConfigurationRepository storageConfigurationRepository,
        IFileLocalStorageFactory fileLocalStorageFactory,
        IFileRepository fileRepository,
        IStreamEncryptionService streamEncryptionService,
        IStorageEncryptionPolicy encryptionPolicy,
        ILogger<ExternalStorageFactory> logger,
        FileStorageSettings settings)
    {
        // Only the settings are checked, because they are dereferenced below. The other
        // dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(settings);
        _storageConfigurationRepository = storageConfigurationRepository;
        _fileLocalStorageFactory = fileLocalStorageFactory;
        _fileRepository = fileRepository;
        _streamEncryptionService = streamEncryptionService;
        _encryptionPolicy = encryptionPolicy;
        _logger = logger;
        // For example, a root of "/data" gives "/data/external", and GetDirectory later turns
        // configuration 7 into "/data/external/7".
        _rootDirectory = Path.Combine(settings.RootDirectory, ExternalFolder);
    }

    public void ResetDefault()
    {
        // Only the cached configuration is dropped. Services already in _fileStorages and
        // _folderStorages stay, so a new default rereads the repository, but an id seen before
        // reuses its existing service.
        _default = null;
    }

    /// <summary>The storage of the configuration; no id means the default one, an unknown id null.</summary>
    public async Task<IPersistFileStorageService> GetAsync(long? id, CancellationToken cancellationToken = default)
    {
        // A null id resolves to the default configuration, so GetAsync(null) returns the same
        // cached service as GetDefaultAsync.
        var configuration = await GetConfigurationAsync(id, cancellationToken).ConfigureAwait(false);
        return configuration == null ? null : GetFileStorage(configuration);
    }

    /// <summary>Null while no configuration is marked default.</summary>
    public async Task<IPersistFileStorageService> GetDefaultAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await GetDefaultConfigurationAsync(cancellationToken).ConfigureAwait(false);
        return configuration == null ? null : GetFileStorage(configuration);
    }

    /// <summary>
    /// With no user this falls back to the default. A user goes through the customer path, which
    /// also yields the default.
    /// </summary>
    public Task<IPersistFileStorageService> GetByUserAsync(User user, CancellationToken cancellationToken = default)
        => user == null
            ? GetDefaultAsync(cancellationToken)
            : GetByCustomerIdAsync(user.CustomerId, cancellationToken);

    /// <summary>
    /// Storage configurations belong to no customer (OwnerId is the user who added one), so every
    /// customer writes to the default storage.
    /// </summary>
    public Task<IPersistFileStorageService> GetByCustomerIdAsync(long customerId, CancellationToken cancellationToken = default)
        => GetDefaultAsync(cancellationToken);

    public async Task<IPersistFolderStorageService> GetFolderDefaultAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await GetDefaultConfigurationAsync(cancellationToken).ConfigureAwait(false);
        return configuration == null ? null : GetFolderStorage(configuration);
    }

    /// <summary>
    /// The user is not consulted: every caller gets the default folder storage.
    /// </summary>
    public Task<IPersistFolderStorageService> GetFolderByUserAsync(User user, CancellationToken cancellationToken = default)
        => GetFolderDefaultAsync(cancellationToken);

    public async Task<IPersistFolderStorageService> GetFolderAsync(long? id, CancellationToken cancellationToken = default)
    {
        var configuration = await GetConfigurationAsync(id, cancellationToken).ConfigureAwait(false);
        return configuration == null ? null : GetFolderStorage(configuration);
    }

    /// <summary>
    /// Like <see cref="GetFolderAsync"/>, but a disabled configuration takes no new files: the
    /// default storage is given instead.
    /// </summary>
    public async Task<IPersistFolderStorageService> GetFolderForWriteAsync(long? id, CancellationToken cancellationToken = default)
    {
        var configuration = await GetConfigurationAsync(id, cancellationToken).ConfigureAwait(false);
        // Matches only a configuration that was found and has IsEnabled false. An unknown id skips
        // this branch and yields null below.
        if (configuration is { IsEnabled: false })
        {
            _logger.LogWarning("Storage {StorageId} is disabled, the default storage takes the write", configuration.Id);
            // The default configuration is not checked for IsEnabled, so it takes the write even
            // when it is disabled.
            configuration = await GetDefaultConfigurationAsync(cancellationToken).ConfigureAwait(false);
        }

        return configuration == null ? null : GetFolderStorage(configuration);
    }

    /// <summary>
    /// Copies a file kept on the local storage of this machine to the storage, then marks the file
    /// record as stored there and no longer local. False when the file, the storage or the local
    /// content is missing.
    /// </summary>
    public async Task<bool> SyncSingleFileAsync(long fileId, long storageId, CancellationToken cancellationToken)
    {
        var file = _fileRepository.Get(fileId);
        if (file == null)
        {
            _logger.LogWarning("File {FileId} to sync to storage {StorageId} is not found", fileId, storageId);
            return false;
        }

        // A file no longer kept locally has nothing to copy. It counts as success, so repeating a
        // sync does no harm.
        if (!file.IsLocal)
            return true;

        var storage = await GetAsync(storageId, cancellationToken).ConfigureAwait(false);
        if (storage == null)
        {
            _logger.LogWarning("Storage {StorageId} to sync file {FileId} to is not found", storageId, fileId);
            return false;
        }

        var fileKey = fileId.ToString(CultureInfo.InvariantCulture);
        // An existing ExternalId is kept, so the local content is found under the name it was
        // stored with. Otherwise the target storage derives the name from the key: file 42 gives
        // storage.GetId("42").
        var externalId = string.IsNullOrWhiteSpace(file.ExternalId) ? storage.GetId(fileKey) : file.ExternalId;
        // Local content is always read from the local storage named DocDefault.
        var localStorage = _fileLocalStorageFactory.Get(FileStorageConsts.DocDefault);
        // await using disposes the local stream only when the method returns, which is after the
        // save and the row updates.
        await using var localStream = localStorage.GetStream(externalId);
        if (localStream == null)
        {
            _logger.LogWarning("Local content of file {FileId} ({ExternalId}) is not found", fileId, externalId);
            return false;
        }

        // This is the last cancellation check. Once Save starts, the copy and the row updates run
        // to completion.
        cancellationToken.ThrowIfCancellationRequested();
        var request = new PersistStorageRequest
        {
            FileId = fileKey,
            ExternalId = externalId,
            Stream = localStream,
            StorageId = storageId,
            StorageName = FileStorageConsts.DocDefault,
            MetadataJson = file.Json,
            SkipSaveLocalStorage = true
        };
        // Save is synchronous. Its return value is not read here, because externalId was fixed
        // above and is what the row receives.
        storage.Save(request);
        // An encrypting storage puts a stream of its own into the request.
        if (!ReferenceEquals(request.Stream, localStream))
            await request.Stream.DisposeAsync().ConfigureAwait(false);

        // The row fields change only after Save returned without throwing, so a failed copy leaves
        // the file marked as local.
        file.StorageId = storageId;
        file.ExternalId = externalId;
        file.IsLocal = false;
        // Runs only when Save left encryption metadata on the request. The policy merges that
        // metadata into the row's JSON, and IsEncrypted is taken from it.
        if (request.EncryptionMetadata != null)
        {
            file.Json = _encryptionPolicy.UpdateFileEncryptionMetadata(file.Json, request.EncryptionMetadata);
            file.IsEncrypted = request.EncryptionMetadata.IsEncrypted;
        }

        _fileRepository.Update(file);
        // The update leaves IsLocal as it was; it has a call of its own.
        _fileRepository.UpdateIsLocal(fileId, false);
        return true;
    }

    private async Task<StorageConfiguration> GetConfigurationAsync(long? id, CancellationToken cancellationToken)
    {
        if (id == null)
            return await GetDefaultConfigurationAsync(cancellationToken).ConfigureAwait(false);

        var configuration = await _storageConfigurationRepository
            .GetStorageConfigurationByIdAsync(id.Value, cancellationToken)
            .ConfigureAwait(false);
        // An unknown id is logged and returned as null, and every public caller turns that into a
        // null storage.
        if (configuration == null)
            _logger.LogWarning("Storage configuration {StorageId} is not found", id);
        return configuration;
    }

    private async Task<StorageConfiguration> GetDefaultConfigurationAsync(CancellationToken cancellationToken)
    {
        // Copied into a local first, so the null check and the return see the same value even if
        // ResetDefault clears the field in between.
        var configuration = _default;
        if (configuration != null)
            return configuration;

        await _defaultLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the lock, so a caller that waited returns the value another
            // caller stored. A null result from the repository is not cached, so later calls query
            // again until a default exists.
            _default ??= await _storageConfigurationRepository.GetDefaultAsync(cancellationToken).ConfigureAwait(false);
            return _default;
        }
        finally
        {
            // Released in finally, so a lookup that fails or is cancelled does not block later
            // callers.
            _defaultLock.Release();
        }
    }

    private IPersistFileStorageService GetFileStorage(StorageConfiguration configuration)
        => _fileStorages.GetOrAdd(configuration.Id, _ =>
        {
            IPersistFileStorageService storage = new PersistFileStorageService(GetDirectory(configuration), configuration.Id);
            // A configuration with the Encrypted flag gets the plain service wrapped in the
            // encrypting decorator. The wrapper shares the same directory.
            return IsEncrypted(configuration)
                ? new EncryptFileStorageService(storage, _streamEncryptionService, _encryptionPolicy, _fileRepository)
                : storage;
        });

    private IPersistFolderStorageService GetFolderStorage(StorageConfiguration configuration)
        => _folderStorages.GetOrAdd(configuration.Id, _ =>
        {
            IPersistFolderStorageService storage = new PersistFolderStorageService(GetDirectory(configuration), configuration.Id);
            return IsEncrypted(configuration)
                ? new EncryptFolderStorageService(storage, _streamEncryptionService, _encryptionPolicy, _fileRepository)
                : storage;
        });

    /// <summary>
    /// A flag test: the type may combine Encrypted with other bits, and any value that carries the
    /// Encrypted bit counts as encrypted.
    /// </summary>
    private static bool IsEncrypted(StorageConfiguration configuration)
        => (configuration.Type & StorageConfigurationType.Encrypted) == StorageConfigurationType.Encrypted;

    /// <summary>
    /// Invariant formatting keeps the directory name as plain digits, whatever the server culture
    /// is.
    /// </summary>
    private string GetDirectory(StorageConfiguration configuration)
        => Path.Combine(_rootDirectory, configuration.Id.ToString(CultureInfo.InvariantCulture));
}

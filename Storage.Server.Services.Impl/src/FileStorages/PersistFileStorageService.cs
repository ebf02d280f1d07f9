using FileStorage.Core;
using FileStorage.Core.Base;
using FileStorage.Core.Helpers;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.FileStorages;

namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// Files of one configured storage, kept by id in a folder of their own under the file storage
/// root (the file server of the configuration is not reached here; its folder stands in for it).
/// A file is keyed by its external id, or, when that is blank, by the SHA-1 of its file id.
/// </summary>
public sealed class PersistFileStorageService : IPersistFileStorageService
{
    private readonly string _rootDirectory;

    /// <summary>
    /// The storage of this server itself (no storage configuration, no storage id): the file
    /// storage root, where the local file storage keeps its files as well.
    /// </summary>
    public PersistFileStorageService()
        : this(new FileStorageSettings().RootDirectory, null)
    {
    }

    public PersistFileStorageService(string rootDirectory, long? storageId)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException("Storage directory is not set.", nameof(rootDirectory));
        _rootDirectory = rootDirectory;
        StorageId = storageId;
    }

    /// <summary>Plain storage: encryption is added by <see cref="EncryptFileStorageService"/>.</summary>
    public bool IsEncryptionEnabled => false;

    public long? StorageId { get; }

    public async Task SyncFileAsync(UserTask task, FileOriginalData originalData, Stream fileStream)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(originalData);
        ArgumentNullException.ThrowIfNull(fileStream);

        var key = string.IsNullOrWhiteSpace(originalData.ExternalId) ? GetId(originalData.FileId) : originalData.ExternalId;
        try
        {
            if (fileStream.CanSeek)
                fileStream.Position = 0;
            await Task.Run(() => GetStorage(originalData.StorageName).SaveStream(fileStream, key)).ConfigureAwait(false);
            task.Status = UserTaskStatus.Done;
        }
        finally
        {
            if (originalData.Dispose)
                await fileStream.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Saves under the id derived from <see cref="PersistStorageRequest.FileId"/> and returns it.</summary>
    public string SaveByInternalId(PersistStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var key = GetId(request.FileId);
        Write(request, key);
        return key;
    }

    /// <summary>Saves under the external id (a new one when no id is given) and returns it.</summary>
    public string Save(PersistStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var key = !string.IsNullOrWhiteSpace(request.ExternalId)
            ? request.ExternalId
            : !string.IsNullOrWhiteSpace(request.FileId)
                ? GetId(request.FileId)
                : Guid.NewGuid().ToString("N");
        Write(request, key);
        return key;
    }

    public byte[] Get(PersistStorageRequest request)
    {
        using var stream = GetStream(request);
        if (stream == null)
            return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>Null when the storage holds no such file.</summary>
    public Stream GetStream(PersistStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return GetStorage(request.StorageName).GetStream(GetKey(request));
    }

    public Task<Stream> GetStreamAsync(PersistStorageRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => GetStream(request), cancellationToken);
    }

    /// <summary>The id a file id is stored under: the SHA-1 of it.</summary>
    public string GetId(string internalId)
    {
        ArgumentException.ThrowIfNullOrEmpty(internalId);
        return internalId.GetSha1Hash();
    }

    public bool Delete(PersistStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return GetStorage(request.StorageName).Delete(GetKey(request));
    }

    public string GetFullFileName(PersistStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var storage = GetStorage(request.StorageName);
        var name = LocalStorageBase.ToSafeName(GetKey(request));
        // Same layout as the local file storage: sub-folders by the first two characters.
        var bucket = name.Length >= 2 ? name[..2] : name;
        return Path.Combine(storage.Directory, bucket, name);
    }

    private void Write(PersistStorageRequest request, string key)
    {
        if (request.Stream == null)
            throw new ArgumentNullException("request.Stream");
        if (request.Stream.CanSeek)
            request.Stream.Position = 0;
        GetStorage(request.StorageName).SaveStream(request.Stream, key);
    }

    private string GetKey(PersistStorageRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.ExternalId))
            return request.ExternalId;
        if (!string.IsNullOrWhiteSpace(request.FileId))
            return GetId(request.FileId);
        throw new ArgumentException("Neither ExternalId nor FileId is set.", nameof(request));
    }

    private LocalFileStorage<string> GetStorage(string storageName)
        => new(_rootDirectory, string.IsNullOrWhiteSpace(storageName) ? FileStorageConsts.Default : storageName);
}

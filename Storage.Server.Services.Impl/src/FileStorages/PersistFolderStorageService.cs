using System.Globalization;
using FileStorage.Core;
using FileStorage.Core.Helpers;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.FileStorages;

namespace Storage.Server.Services.Impl.FileStorages;

/// <summary>
/// Files of one configured storage grouped by directory, kept in a folder of their own under the
/// file storage root (the file server of the configuration is not reached here; its folder stands
/// in for it). A file is addressed by its directory id and file id.
/// </summary>
public sealed class PersistFolderStorageService : IPersistFolderStorageService
{
    private readonly string _rootDirectory;

    /// <summary>
    /// The storage of this server itself (no storage configuration, no storage id): the file
    /// storage root, where the local folder storage keeps its files as well.
    /// </summary>
    public PersistFolderStorageService()
        : this(new FileStorageSettings().RootDirectory, null)
    {
    }

    public PersistFolderStorageService(string rootDirectory, long? storageId)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException("Storage directory is not set.", nameof(rootDirectory));
        _rootDirectory = rootDirectory;
        StorageId = storageId;
    }

    /// <summary>Plain storage: encryption is added by <see cref="EncryptFolderStorageService"/>.</summary>
    public bool IsEncryptionEnabled => false;

    public long? StorageId { get; }

    public async Task SyncFileAsync(UserTask task, FolderOriginalData folderOriginalData, Stream fileStream)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(folderOriginalData);
        ArgumentNullException.ThrowIfNull(fileStream);

        try
        {
            if (fileStream.CanSeek)
                fileStream.Position = 0;
            var info = GetInfo(folderOriginalData.FolderId, folderOriginalData.FileId, folderOriginalData.StorageName);
            await Task.Run(() => GetStorage(folderOriginalData.StorageName).Save(fileStream, info)).ConfigureAwait(false);
            task.Status = UserTaskStatus.Done;
        }
        finally
        {
            if (folderOriginalData.Dispose)
                await fileStream.DisposeAsync().ConfigureAwait(false);
        }
    }

    public string GetFullFileName(long directoryId, long fileId, string storageName = null)
        => GetStorage(storageName).GetFullFileName(GetInfo(directoryId, fileId, storageName));

    /// <summary>
    /// Writes the file into the target directory, then removes the source; a missing source moves
    /// nothing and gives an empty string.
    /// </summary>
    public string Move(PersistFolderStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var target = request.CloneToDirectory();
        using var stream = GetStream(request.DirectoryId, request.FileId, request.StorageName);
        if (stream == null)
            return string.Empty;

        target.Stream = stream;
        var result = Save(target);
        // The source goes only after the write, so a failed write leaves it in place.
        if (target.DirectoryId != request.DirectoryId || target.FileId != request.FileId)
            Delete(request.DirectoryId, request.FileId, request.StorageName);
        return result;
    }

    /// <summary>Copies the file into the target directory; a missing source gives an empty string.</summary>
    public string Copy(PersistFolderStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var stream = GetStream(request.DirectoryId, request.FileId, request.StorageName);
        if (stream == null)
            return string.Empty;

        var target = request.CloneToDirectory();
        target.Stream = stream;
        return Save(target);
    }

    /// <summary>Saves the stream of the request and returns the id the file is stored under.</summary>
    public string Save(PersistFolderStorageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Stream == null)
            throw new ArgumentNullException("request.Stream");

        if (request.Stream.CanSeek)
            request.Stream.Position = 0;
        GetStorage(request.StorageName).Save(request.Stream, GetInfo(request.DirectoryId, request.FileId, request.StorageName));
        return GetId(request.FileId);
    }

    public byte[] Get(long directoryId, long fileId, string storageName = null)
    {
        using var stream = GetStream(directoryId, fileId, storageName);
        if (stream == null)
            return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>The id a file id is stored under: the SHA-1 of its invariant text.</summary>
    public string GetId(long internalId) => internalId.ToString(CultureInfo.InvariantCulture).GetSha1Hash();

    /// <summary>Null when the storage holds no such file.</summary>
    public Stream GetStream(long directoryId, long fileId, string storageName = null)
        => GetStorage(storageName).GetStream(GetInfo(directoryId, fileId, storageName));

    public Task<Stream> GetStreamAsync(long directoryId, long fileId, CancellationToken cancellationToken, string storageName = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => GetStream(directoryId, fileId, storageName), cancellationToken);
    }

    public bool IsExists(long directoryId, long fileId, string storageName = null)
        => GetStorage(storageName).Exists(GetInfo(directoryId, fileId, storageName));

    public bool Delete(long directoryId, long fileId, string storageName = null)
        => GetStorage(storageName).Delete(GetInfo(directoryId, fileId, storageName));

    private static FolderStorageInfo GetInfo(long directoryId, long fileId, string storageName) => new()
    {
        FolderId = directoryId.ToString(CultureInfo.InvariantCulture),
        FileId = fileId.ToString(CultureInfo.InvariantCulture),
        StorageName = storageName
    };

    private LocalFolderStorage GetStorage(string storageName)
        => new(_rootDirectory, string.IsNullOrWhiteSpace(storageName) ? FileStorageConsts.Default : storageName);
}

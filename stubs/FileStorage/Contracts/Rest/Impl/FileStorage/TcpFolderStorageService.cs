// Stand-in for the outside FileStorage library (FileStorage.Contracts.Rest.Impl.FileStorage), which no registry serves.
// The folder-store service, kept in process on the local folder from configuration instead of a remote server.
using System.Text.Json;
using FileStorage.Contracts.DataContracts.FileStorage.Requests;
using FileStorage.Contracts.Rest.Impl.DTO;
using FileStorage.Contracts.Rest.Impl.DTO.ApiData;
using FileStorage.Contracts.Rest.Impl.Responses;
using FileStorage.Core;

namespace FileStorage.Contracts.Rest.Impl.FileStorage;

/// <summary>
/// Keeps files under &lt;root&gt;/remote/&lt;storage name&gt;/folders/&lt;folder id&gt;/&lt;file id&gt;, with a
/// record of the last write (version, size, hashes) in a ".meta.json" file beside each one.
/// </summary>
public sealed class TcpFolderStorageService : ITcpFolderStorageService
{
    private const string RemoteFolder = "remote";
    private const string MetadataSuffix = ".meta.json";
    private readonly string _rootDirectory;

    public TcpFolderStorageService()
        : this(new FileStorageSettings())
    {
    }

    /// <param name="address">Address of the node (from the service registry); every node keeps its files in the same local folder.</param>
    public TcpFolderStorageService(string address)
        : this(new FileStorageSettings())
    {
    }

    public TcpFolderStorageService(FileStorageSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _rootDirectory = Path.Combine(settings.RootDirectory, RemoteFolder);
    }

    public string GetIdByExternal(string externalId) => StringHelper.GetSha1Hash(externalId);

    public FolderFileWriteResponse Write(string folderId, string fileId, string storageName, Stream stream, string version)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var request = new FolderFileRequest { FolderId = folderId, FileId = fileId, StorageName = storageName };
        var storage = GetStorage(storageName);
        var info = request.ToStorageInfo();
        storage.Save(stream, info);

        ContentDigest digest;
        using (var written = storage.GetStream(info))
            digest = ContentDigest.Compute(written);

        var record = new StoredFileDto
        {
            FolderId = folderId,
            FileId = fileId,
            StorageName = storageName,
            Version = version,
            WrittenUtc = DateTime.UtcNow,
            Digest = digest
        };
        File.WriteAllText(storage.GetFullFileName(info) + MetadataSuffix, JsonSerializer.Serialize(record));

        return new FolderFileWriteResponse
        {
            Id = GetIdByExternal(fileId),
            Size = digest.Size,
            Sha1 = digest.Sha1,
            Md5 = digest.Md5,
            Version = version
        };
    }

    public Stream GetStream(string folderId, string fileId, string storageName)
        => GetStorage(storageName).GetStream(ToInfo(folderId, fileId, storageName));

    public bool IsExists(string folderId, string fileId, string storageName)
        => GetStorage(storageName).Exists(ToInfo(folderId, fileId, storageName));

    public bool Delete(string folderId, string fileId, string storageName)
    {
        var storage = GetStorage(storageName);
        var info = ToInfo(folderId, fileId, storageName);
        var metadata = storage.GetFullFileName(info) + MetadataSuffix;
        if (File.Exists(metadata))
            File.Delete(metadata);
        return storage.Delete(info);
    }

    public long GetSize(string folderId, string fileId, string storageName)
        => GetStorage(storageName).GetSize(ToInfo(folderId, fileId, storageName));

    private LocalFolderStorage GetStorage(string storageName) => new(_rootDirectory, storageName);

    private static FolderStorageInfo ToInfo(string folderId, string fileId, string storageName)
        => new FolderFileRequest { FolderId = folderId, FileId = fileId, StorageName = storageName }.ToStorageInfo();
}

/*
 * Request to persist a stream into folder storage, with source and target directory and file ids,
 * metadata JSON, encryption metadata and storage options. CloneToDirectory derives the request for
 * the target side.
 */
using System.IO;
using Storage.Server.Services.Encryption;

namespace Storage.Server.Services.FileStorages;

public sealed class PersistFolderStorageRequest
{
    public long DirectoryId { get; set; }

    public long ToDirectoryId { get; set; }

    public long FileId { get; set; }

    public long ToFileId { get; set; }

    public Stream Stream { get; set; }

    public string MetadataJson { get; set; }

    public EncryptionMetadata EncryptionMetadata { get; set; }

    public string StorageName { get; set; }

    public long? StorageId { get; set; }

    public bool SkipSaveLocalStorage { get; set; }

    public bool PreserveSourceState { get; set; }

    /// <summary>
    /// The copy takes ToDirectoryId as its DirectoryId and uses ToFileId when it is positive,
    /// otherwise FileId; for example, FileId 10 with ToFileId 0 keeps 10. The copy's To ids stay 0,
    /// and it shares the same Stream and EncryptionMetadata references.
    /// </summary>
    public PersistFolderStorageRequest CloneToDirectory()
    {
        return new PersistFolderStorageRequest
        {
            DirectoryId = ToDirectoryId,
            FileId = ToFileId > 0
                ? ToFileId
                : FileId,
            StorageName = StorageName,
            Stream = Stream,
            StorageId = StorageId,
            SkipSaveLocalStorage = SkipSaveLocalStorage,
            PreserveSourceState = PreserveSourceState,
            MetadataJson = MetadataJson,
            EncryptionMetadata = EncryptionMetadata
        };
    }
}

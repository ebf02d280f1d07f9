/*
 * Request to persist a stream into file storage, keyed by a string file id and an external id,
 * with metadata JSON, encryption metadata, a storage name or id, and skip-local and
 * preserve-source flags.
 */
using System.IO;
using Storage.Server.Services.Encryption;

namespace Storage.Server.Services.FileStorages;

public sealed class PersistStorageRequest
{
    public string FileId { get; set; }

    public string ExternalId { get; set; }

    public Stream Stream { get; set; }

    public string MetadataJson { get; set; }

    public EncryptionMetadata EncryptionMetadata { get; set; }

    public string StorageName { get; set; }

    public long? StorageId { get; set; }

    public bool SkipSaveLocalStorage { get; set; }

    public bool PreserveSourceState { get; set; }
}

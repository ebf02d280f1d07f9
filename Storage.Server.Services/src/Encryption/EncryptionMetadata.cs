/*
 * Mutable description of how a stored item was encrypted; it defaults to 1 MiB chunks, a 12-byte
 * nonce and a 16-byte tag, with IsEncrypted false and Version 0.
 */
namespace Storage.Server.Services.Encryption;

public sealed class EncryptionMetadata
{
    public bool IsEncrypted { get; set; }

    public string Algorithm { get; set; } = string.Empty;

    public string KeyId { get; set; } = string.Empty;

    public int Version { get; set; }

    public int ChunkSize { get; set; } = 1024 * 1024;

    public int NonceSize { get; set; } = 12;

    public int TagSize { get; set; } = 16;

    public long PlainSize { get; set; }

    public int HeaderSize { get; set; }

    public long? StorageId { get; set; }
}

/*
 * Mutable settings for one encryption call; ChunkSize defaults to 1,048,576 bytes (1024 × 1024),
 * while the strings and data start empty.
 */
namespace Storage.Server.Services.Encryption;

public sealed class EncryptOptions
{
    public long? StorageId { get; set; }

    public string KeyId { get; set; } = string.Empty;

    public ReadOnlyMemory<byte> AdditionalAuthenticatedData { get; set; } = ReadOnlyMemory<byte>.Empty;

    public int ChunkSize { get; set; } = 1024 * 1024;

    public string Algorithm { get; set; } = string.Empty;
}

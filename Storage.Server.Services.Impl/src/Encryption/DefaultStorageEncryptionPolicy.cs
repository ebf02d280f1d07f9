/*
 * Supplies encryption settings for new files, and reads and writes the encryption block inside a
 * file's JSON metadata. Storage settings are parsed once per storage id and cached for the
 * instance's life. The reader and writer use the same property names, so a written block reads
 * back, with the storage id supplied by the caller rather than stored.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Encryption;

namespace Storage.Server.Services.Impl.Encryption;

/// <summary>
/// Политика шифрования, загружающая конфигурацию из БД.
/// </summary>
public sealed class DefaultStorageEncryptionPolicy : IStorageEncryptionPolicy
{
    private readonly IStorageConfigurationRepository _storageConfigurationRepository;
    private readonly ConcurrentDictionary<long, StorageEncryptionConfig> _cache = new();

    public DefaultStorageEncryptionPolicy(IStorageConfigurationRepository storageConfigurationRepository)
    {
        _storageConfigurationRepository = storageConfigurationRepository;
    }

    public EncryptOptions CreateEncryptOptions(long? storageId)
    {
        // A null storage id skips the repository and yields the defaults: an empty key id,
        // AES-256-GCM and 1048576-byte (1 MiB) chunks. Otherwise GetConfig always returns a config
        // with non-null values, so the fallbacks below serve only the null case.
        var config = storageId is null ? null : GetConfig(storageId.Value);
        return new EncryptOptions
        {
            KeyId = config?.DefaultKeyId ?? string.Empty,
            Algorithm = config?.Algorithm ?? "AES-256-GCM",
            ChunkSize = config?.ChunkSize ?? 1048576,
            StorageId = storageId
        };
    }

    public EncryptionMetadata? GetFileEncryptionMetadata(long? storageId, string? jsonMetadata)
    {
        if (string.IsNullOrWhiteSpace(jsonMetadata))
        {
            return null;
        }

        // Malformed JSON, a non-object root, or a field that cannot convert to the requested type
        // throws inside the try and ends as null. That is the same result as having no encryption
        // block.
        try
        {
            var root = JToken.Parse(jsonMetadata);
            var encryption = root["encryption"];
            if (encryption is null)
            {
                return null;
            }

            // Absent properties fall back to false, an empty string or 0. For example,
            // {"encryption":{"isEncrypted":true}} gives IsEncrypted true with every size 0.
            return new EncryptionMetadata
            {
                IsEncrypted = encryption.Value<bool?>("isEncrypted") ?? false,
                Algorithm = encryption.Value<string>("algo") ?? string.Empty,
                KeyId = encryption.Value<string>("keyId") ?? string.Empty,
                ChunkSize = encryption.Value<int?>("chunkSize") ?? 0,
                PlainSize = encryption.Value<long?>("plainSize") ?? 0,
                HeaderSize = encryption.Value<int?>("headerSize") ?? 0,
                NonceSize = encryption.Value<int?>("nonceSize") ?? 0,
                TagSize = encryption.Value<int?>("tagSize") ?? 0,
                Version = encryption.Value<int?>("version") ?? 0,
                StorageId = storageId
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string UpdateFileEncryptionMetadata(string? jsonMetadata, EncryptionMetadata? metadata)
    {
        // Unlike the reader, invalid JSON here is not caught and the parse exception reaches the
        // caller. A valid root that is not an object is discarded.
        JToken root = string.IsNullOrWhiteSpace(jsonMetadata)
            ? new JObject()
            : JToken.Parse(jsonMetadata);

        if (root.Type != JTokenType.Object)
        {
            root = new JObject();
        }

        // The whole encryption property is replaced and other top-level properties are kept. A
        // null metadata still writes a block saying the file is not encrypted.
        var encryption = new JObject
        {
            ["isEncrypted"] = metadata?.IsEncrypted ?? false,
            ["version"] = metadata?.Version ?? 0,
            ["algo"] = metadata?.Algorithm ?? string.Empty,
            ["keyId"] = metadata?.KeyId ?? string.Empty,
            ["chunkSize"] = metadata?.ChunkSize ?? 0,
            ["plainSize"] = metadata?.PlainSize ?? 0,
            ["headerSize"] = metadata?.HeaderSize ?? 0,
            ["nonceSize"] = metadata?.NonceSize ?? 0,
            ["tagSize"] = metadata?.TagSize ?? 0
        };

        ((JObject)root)["encryption"] = encryption;

        return root.ToString();
    }

    private StorageEncryptionConfig GetConfig(long storageId)
    {
        // A storage id with no configuration row caches the disabled config permanently. A Parse
        // failure propagates out of CreateEncryptOptions and is not cached.
        return _cache.GetOrAdd(storageId, static (id, repository) =>
        {
            var configurations = repository.GetAllAsync().GetAwaiter().GetResult();
            var configuration = configurations.FirstOrDefault(cfg => cfg.Id == id);
            if (configuration is null)
            {
                return StorageEncryptionConfig.Disabled();
            }

            return StorageEncryptionConfig.Parse(configuration);
        }, _storageConfigurationRepository);

    }
}

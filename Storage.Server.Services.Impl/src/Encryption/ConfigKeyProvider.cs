/*
 * Looks up raw key bytes for a storage and key id. It loads the storage's configuration once per
 * storage id and keeps the parsed key table in a per-instance cache. Later calls read only that
 * cached table, so configuration changes are not seen by this instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Encryption;

namespace Storage.Server.Services.Impl.Encryption;

/// <summary>
/// Резолвит ключи из настроек хранилища.
/// </summary>
public sealed class ConfigKeyProvider : IKeyProvider
{
    private readonly IStorageConfigurationRepository _storageConfigurationRepository;
    private readonly ConcurrentDictionary<long, IReadOnlyDictionary<string, ReadOnlyMemory<byte>>> _cache = new();

    public ConfigKeyProvider(IStorageConfigurationRepository storageConfigurationRepository)
    {
        _storageConfigurationRepository = storageConfigurationRepository;
    }

    public bool TryGetKey(long? storageId, string keyId, out ReadOnlyMemory<byte> keyMaterial)
    {
        if (storageId is null || string.IsNullOrWhiteSpace(keyId))
        {
            keyMaterial = ReadOnlyMemory<byte>.Empty;
            return false;
        }

        // On first use of a storage id, the whole configuration list is fetched synchronously and
        // parsed. An unknown id caches an empty table. A parse failure throws out of TryGetKey and
        // caches nothing, so the next call retries.
        var keys = _cache.GetOrAdd(storageId.Value, static (id, repository) =>
        {
            var configurations = repository.GetAllAsync().GetAwaiter().GetResult();
            var configuration = configurations.FirstOrDefault(cfg => cfg.Id == id);
            if (configuration is null)
            {
                return new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
            }

            return StorageEncryptionConfig.Parse(configuration).Keys;
        }, _storageConfigurationRepository);


        // Key ids match ordinally, so "K1" and "k1" are different keys.
        if (keys.TryGetValue(keyId, out keyMaterial))
        {
            return true;
        }

        keyMaterial = ReadOnlyMemory<byte>.Empty;
        return false;
    }
}

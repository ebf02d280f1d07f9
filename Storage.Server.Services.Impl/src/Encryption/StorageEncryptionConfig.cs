/*
 * Turns a storage configuration's JSON into immutable encryption settings plus a table of decoded
 * keys by key id. Disabled is the result when there is no JSON or no encryption object. Otherwise
 * Parse reads enabled, algo, chunkSize and defaultKeyId, each with the same default as Disabled,
 * and decodes the keys array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Impl.Encryption;

/// <summary>
/// Кэшируемая конфигурация шифрования хранилища.
/// </summary>
internal sealed class StorageEncryptionConfig
{
    private StorageEncryptionConfig(bool enabled, string algorithm, int chunkSize, string defaultKeyId, IReadOnlyDictionary<string, ReadOnlyMemory<byte>> keys)
    {
        Enabled = enabled;
        Algorithm = algorithm;
        ChunkSize = chunkSize;
        DefaultKeyId = defaultKeyId;
        Keys = keys;
    }

    /// <summary>
    /// Defaults are disabled, AES-256-GCM, 1048576-byte (1 MiB) chunks, no default key and an empty
    /// key table.
    /// </summary>
    private StorageEncryptionConfig()
        : this(false, "AES-256-GCM", 1048576, string.Empty, new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal))
    {
    }

    public bool Enabled { get; private set; }

    public string Algorithm { get; private set; } = "AES-256-GCM";

    public int ChunkSize { get; private set; } = 1048576;

    public string DefaultKeyId { get; private set; } = string.Empty;

    /// <summary>
    /// Every table built here compares key ids ordinally (case-sensitive). The table is set only by
    /// the constructors.
    /// </summary>
    public IReadOnlyDictionary<string, ReadOnlyMemory<byte>> Keys { get; }

    public static StorageEncryptionConfig Disabled()
    {
        return new StorageEncryptionConfig();
    }

    public static StorageEncryptionConfig Parse(StorageConfiguration configuration)
    {
        // A null configuration throws ArgumentNullException here, outside the try, so it is not
        // wrapped.
        ArgumentNullException.ThrowIfNull(configuration);
        
        if (string.IsNullOrWhiteSpace(configuration.Json))
        {
            return Disabled();
        }

        // Any exception, including invalid base64 in a single key, is reported as an invalid
        // configuration instead of falling back to the disabled config.
        try
        {
            var root = JToken.Parse(configuration.Json);
            // A root that is not an object throws on this lookup and is wrapped below. An
            // encryption value that is missing or not an object yields Disabled.
            if (root["encryption"] is not JObject encryption)
            {
                return Disabled();
            }

            // Without a keys array the other settings are still read, with an empty key table.
            // Enabled is read regardless of whether any keys exist.
            if (encryption["keys"] is not JArray keysArray)
            {
                return new StorageEncryptionConfig(
                    enabled: encryption.Value<bool?>("enabled") ?? false,
                    algorithm: encryption.Value<string>("algo") ?? "AES-256-GCM",
                    chunkSize: encryption.Value<int?>("chunkSize") ?? 1048576,
                    defaultKeyId: encryption.Value<string>("defaultKeyId") ?? string.Empty,
                    keys: new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal));
            }

            var keys = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
            // Entries that are not objects, or that have a blank keyId or base64Key, are skipped.
            // A repeated keyId keeps its last entry's bytes: two entries for "k1" leave only the
            // second one's key.
            foreach (var keyEntry in keysArray.OfType<JObject>())
            {
                var keyId = keyEntry.Value<string>("keyId");
                var base64 = keyEntry.Value<string>("base64Key");
                if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(base64))
                {
                    continue;
                }

                var keyBytes = Convert.FromBase64String(base64);
                keys[keyId] = new ReadOnlyMemory<byte>(keyBytes);
            }

            return new StorageEncryptionConfig(
                enabled: encryption.Value<bool?>("enabled") ?? false,
                algorithm: encryption.Value<string>("algo") ?? "AES-256-GCM",
                chunkSize: encryption.Value<int?>("chunkSize") ?? 1048576,
                defaultKeyId: encryption.Value<string>("defaultKeyId") ?? string.Empty,
                keys: keys);

        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Storage encryption configuration is invalid.", ex);
        }

    }
}

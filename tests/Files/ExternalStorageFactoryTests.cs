/*
 * Exercises storages built from configuration rows saved in PostgreSQL, using the real
 * ExternalStorageFactory wired to the real file and configuration repositories, the default
 * encryption policy, a configuration-backed key provider and AES-GCM stream encryption. Each test
 * saves its configurations and file records through helpers that record their ids. The storages it
 * gets then save, read, delete and sync content. Dispose removes those rows and the temporary root
 * folder. The encrypted cases inspect the raw bytes on disk to check that cipher, not plain text,
 * is stored and that tampering is detected.
 */
using System.Security.Cryptography;
using System.Text;
using FileStorage.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl.Core;
using Storage.Dal.Postgre.Impl.Files;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Encryption;
using Storage.Server.Services.FileStorages;
using Storage.Server.Services.Impl.Encryption;
using Storage.Server.Services.Impl.FileStorages;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Files;

/// <summary>
/// The storages of configurations kept in PostgreSQL, on a folder of the test, through the real
/// factory, encryption policy, key provider and AES-GCM stream encryption.
/// </summary>
public sealed class ExternalStorageFactoryTests : IDisposable
{
    /// <summary>
    /// A unique folder under the temp path per test instance, handed to the factory as its root
    /// directory so tests never share files; Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "storage-files-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One file repository instance is shared by the configuration repository, the factory and the
    /// assertions, so records written by a sync are read back through the same repository.
    /// </summary>
    private readonly FileRepository _files = new(Database.Provider, new EntityLifetimeRepository(Database.Provider));
    private readonly StorageConfigurationRepository _configurations;
    private readonly DefaultStorageEncryptionPolicy _policy;
    private readonly ExternalStorageFactory _factory;
    /// <summary>
    /// Ids of every configuration and file row created by AddConfiguration and AddFile, consumed by
    /// Dispose to delete them.
    /// </summary>
    private readonly List<long> _configurationIds = new();
    private readonly List<long> _fileIds = new();

    public ExternalStorageFactoryTests()
    {
        _configurations = new StorageConfigurationRepository(Database.Provider, _files);
        _policy = new DefaultStorageEncryptionPolicy(_configurations);
        var settings = new FileStorageSettings(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { [FileStorageSettings.RootDirectoryKey] = _root })
            .Build());
        // The key provider reads its keys from the same configuration repository, so the keys
        // listed in a configuration's JSON are the ones the encryption service uses.
        _factory = new ExternalStorageFactory(_configurations, new FileLocalStorageFactory(), _files,
            new AesGcmStreamEncryptionService(new ConfigKeyProvider(_configurations)), _policy,
            NullLogger<ExternalStorageFactory>.Instance, settings);
    }

    [Fact]
    public async Task PlainStorageKeepsFilesAndSyncMovesALocalFileIntoIt()
    {
        // A plain folder type with empty JSON, so encryption is not enabled for this storage.
        var storageId = AddConfiguration(StorageConfigurationType.Fs, "{}");

        var storage = await _factory.GetAsync(storageId);
        Assert.Equal(storageId, storage.StorageId);
        Assert.False(storage.IsEncryptionEnabled);
        // An id with no configuration yields null rather than an exception.
        Assert.Null(await _factory.GetAsync(long.MaxValue));

        // Save by external id, read back, delete.
        var content = Encoding.UTF8.GetBytes("plain content " + Guid.NewGuid());
        // Save returns the key under which the content was stored, and that key is what later
        // reads and deletes pass as ExternalId.
        var key = storage.Save(new PersistStorageRequest { ExternalId = "ext-" + Guid.NewGuid().ToString("N"), Stream = new MemoryStream(content) });
        Assert.Equal(content, storage.Get(new PersistStorageRequest { ExternalId = key }));
        Assert.True(storage.Delete(new PersistStorageRequest { ExternalId = key }));
        Assert.Null(storage.GetStream(new PersistStorageRequest { ExternalId = key }));

        // A local file is copied into the storage and its record points there, no longer local.
        var externalId = "sync-" + Guid.NewGuid().ToString("N");
        // A local document storage from its own factory, not the test root, holds the source file
        // for the sync.
        var local = new FileLocalStorageFactory().Get(FileStorageConsts.DocDefault);
        local.SaveStream(new MemoryStream(content), externalId);
        try
        {
            // The record is created with IsLocal set, which the sync is expected to clear once the
            // content is copied.
            var file = AddFile(externalId);
            Assert.True(await _factory.SyncSingleFileAsync(file.Id, storageId, CancellationToken.None));
            var synced = _files.Get(file.Id);
            Assert.False(synced.IsLocal);
            Assert.Equal(storageId, synced.StorageId);
            // The read names DocDefault as the storage name, matching the local storage the file
            // came from.
            Assert.Equal(content, storage.Get(new PersistStorageRequest { ExternalId = externalId, StorageName = FileStorageConsts.DocDefault }));

            // A file without local content, an unknown file and an unknown storage are not synced.
            var missing = AddFile("missing-" + Guid.NewGuid().ToString("N"));
            // The record exists but no local content was saved under its external id, so the sync
            // reports false and the record stays local.
            Assert.False(await _factory.SyncSingleFileAsync(missing.Id, storageId, CancellationToken.None));
            Assert.True(_files.Get(missing.Id).IsLocal);
            Assert.False(await _factory.SyncSingleFileAsync(long.MaxValue, storageId, CancellationToken.None));
            Assert.False(await _factory.SyncSingleFileAsync(missing.Id, long.MaxValue, CancellationToken.None));
        }
        finally
        {
            // The local file sits outside _root, so Dispose would not remove it; it is deleted
            // here even when an assertion fails.
            local.Delete(externalId);
        }
    }

    [Fact]
    public async Task EncryptedStorageStoresCipherAndRejectsTamperingAndUnknownKeys()
    {
        // Thirty-two random bytes give a 256-bit AES key, placed in the configuration JSON as
        // base64.
        var keyMaterial = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var storageId = AddConfiguration(StorageConfigurationType.FsEncrypted,
            "{\"encryption\":{\"enabled\":true,\"defaultKeyId\":\"k1\",\"chunkSize\":1024,\"keys\":[{\"keyId\":\"k1\",\"base64Key\":\"" + keyMaterial + "\"}]}}");

        // The storage reports encryption on because its JSON has encryption enabled with a default
        // key present in its key list.
        var storage = await _factory.GetAsync(storageId);
        Assert.True(storage.IsEncryptionEnabled);
        Assert.Equal(storageId, storage.StorageId);

        // Three chunks of 1024 bytes: each is stored with its nonce and tag.
        var content = RandomNumberGenerator.GetBytes(2500);
        var externalId = "enc-" + Guid.NewGuid().ToString("N");
        var request = new PersistStorageRequest { ExternalId = externalId, Stream = new MemoryStream(content), StorageId = storageId };
        storage.Save(request);
        await request.Stream.DisposeAsync();
        // Save fills the request's encryption metadata, including the plain size of 2500 bytes.
        Assert.True(request.EncryptionMetadata.IsEncrypted);
        Assert.Equal(content.Length, request.EncryptionMetadata.PlainSize);

        // The full path lets the test read the stored bytes directly, bypassing decryption.
        var path = storage.GetFullFileName(new PersistStorageRequest { ExternalId = externalId });
        var stored = await File.ReadAllBytesAsync(path);
        // The 2500 bytes split at 1024 into chunks of 1024, 1024 and 452, and each chunk adds a
        // 12-byte nonce and a 16-byte tag: 2500 + 3 × 28 = 2584 bytes.
        Assert.Equal(content.Length + 3 * (12 + 16), stored.Length);
        // The slice assumes each chunk begins with its 12-byte nonce; the first chunk's cipher
        // must differ from its plain bytes.
        Assert.NotEqual(content[..1024], stored[12..(12 + 1024)]);

        // The policy writes the metadata into file JSON, and the read passes it as MetadataJson so
        // Get can decrypt.
        var json = _policy.UpdateFileEncryptionMetadata("{}", request.EncryptionMetadata);
        var read = new PersistStorageRequest { ExternalId = externalId, StorageId = storageId, MetadataJson = json };
        Assert.Equal(content, storage.Get(read));

        // One changed byte fails the check of its chunk.
        stored[^20] ^= 0xFF;
        // The flipped byte is 20 from the end; the last chunk is 12 + 452 + 16 = 480 bytes, so the
        // change falls inside it.
        await File.WriteAllBytesAsync(path, stored);
        Assert.Throws<ContentCipherException>(() => storage.Get(read));

        // A storage whose default key is not among its keys can not encrypt.
        var keyless = await _factory.GetAsync(AddConfiguration(StorageConfigurationType.FsEncrypted,
            "{\"encryption\":{\"enabled\":true,\"defaultKeyId\":\"absent\",\"keys\":[]}}"));
        // The default key id is absent from an empty key list, so the key provider throws when
        // Save asks for the key.
        Assert.Throws<KeyProviderException>(() => keyless.Save(new PersistStorageRequest
        {
            ExternalId = "keyless-" + Guid.NewGuid().ToString("N"),
            Stream = new MemoryStream(content),
            StorageId = keyless.StorageId
        }));
    }

    /// <summary>
    /// A file of an encrypted storage synced into its folder storage (SyncFileAsync) is stored as cipher and read back
    /// as it was: its record keeps the encryption metadata.
    /// </summary>
    [Fact]
    public async Task FileSyncedIntoAnEncryptedFolderStorageReadsBackPlain()
    {
        var keyMaterial = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var storageId = AddConfiguration(StorageConfigurationType.FsEncrypted,
            "{\"encryption\":{\"enabled\":true,\"defaultKeyId\":\"k1\",\"keys\":[{\"keyId\":\"k1\",\"base64Key\":\"" + keyMaterial + "\"}]}}");
        var storage = await _factory.GetFolderAsync(storageId);
        var file = AddFile("folder-sync-" + Guid.NewGuid().ToString("N"));
        // The record is moved to the encrypted storage before the sync, so the file being synced
        // belongs to it.
        file.StorageId = storageId;
        _files.Update(file);
        var content = Encoding.UTF8.GetBytes("synced content " + Guid.NewGuid());

        // Folder id 7 is an arbitrary value; together with the file id it names the stored file,
        // as GetFullFileName and Get below show.
        await storage.SyncFileAsync(new Storage.Server.Contracts.UserTasks.UserTask(),
            new FolderOriginalData { FolderId = 7, FileId = file.Id, StorageId = storageId }, new MemoryStream(content));

        // The bytes on disk differ from the content, so the sync stored cipher, and Get returns
        // the plain content.
        Assert.NotEqual(content, await File.ReadAllBytesAsync(storage.GetFullFileName(7, file.Id)));
        Assert.Equal(content, storage.Get(7, file.Id));
    }

    /// <summary>
    /// Saves an enabled configuration with a unique name and records its id for cleanup.
    /// </summary>
    private long AddConfiguration(StorageConfigurationType type, string json)
    {
        var saved = _configurations.Save(new StorageConfiguration
        {
            Name = "files-test-" + Guid.NewGuid().ToString("N"),
            Type = type,
            Json = json,
            IsEnabled = true
        });
        _configurationIds.Add(saved.Id);
        return saved.Id;
    }

    /// <summary>
    /// Saves one local text file record with empty JSON under the given external id and records its
    /// id for cleanup.
    /// </summary>
    private FileEntity AddFile(string externalId)
    {
        var file = _files.Save(new List<FileEntity>
        {
            new() { Name = externalId + ".txt", MimeType = "text/plain", ExternalId = externalId, IsLocal = true, Json = "{}" }
        }).Single();
        _fileIds.Add(file.Id);
        return file;
    }

    /// <summary>
    /// File rows are deleted first, then configuration rows, then the root folder if the factory
    /// created it.
    /// </summary>
    public void Dispose()
    {
        foreach (var id in _fileIds)
            _files.Delete(id);
        foreach (var id in _configurationIds)
            _configurations.Delete(id);
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }
}

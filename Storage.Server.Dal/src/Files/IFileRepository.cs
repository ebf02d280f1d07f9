/*
 * Declares storage of FileEntity rows. It covers saves and updates; reads by id, document, request
 * or storage; single and batch deletes; and the reads and writes used when files change storage.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IFileRepository
{
    void UpdateIsLocal(long id, bool isLocal = false);
    void UpdateOwners(List<long> ids, long userId);
    Task<IEnumerable<FileEntity>> GetByRequest(GetFileListOptions options);
    Task<long> GetCountAsync(GetFileListOptions options);
    List<FileEntity> Save(List<FileEntity> items, bool isTemporary = false);
    void UpdateDirectory(long id, long directoryId);
    /// <summary>
    /// GetFilesWithoutStorageId pages by limit and lastId. Passing the last returned id back as
    /// lastId fetches the next batch.
    /// </summary>
    List<long> GetFilesWithoutStorageId(int limit, long lastId);
    /// <summary>
    /// GetFilesByStorageId has two forms: one returns ids with an optional limit, the other returns
    /// full entities.
    /// </summary>
    ICollection<long> GetFilesByStorageId(long storageId, int? limit = null);
    void UpdateStorage(List<long> ids, long storageId);
    /// <summary>
    /// TryCompleteMigration reports its outcome as a bool. It takes the target storage and external
    /// id, the original storage and source physical id, and an optional migrationTaskId and
    /// leaseToken.
    /// </summary>
    bool TryCompleteMigration(FileEntity source, long targetStorageId, string externalId, string metadataJson, bool isEncrypted, long originalStorageId, string sourcePhysicalId, long? migrationTaskId = null, string leaseToken = null);
    IReadOnlyList<FileEntity> GetMigrationFiles(long ownerId, long targetStorageId, long afterFileId, int limit);
    bool HasPhysicalReference(long storageId, long fileId, string externalId, long? directoryId, bool isFolder);
    FileEntity Get(long id);
    List<FileEntity> GetByIds(List<long> ids);
    bool Delete(long id, ISessionContext sessionContext = null);
    Task DeleteBatchAsync(IEnumerable<long> ids, ISessionContext sessionContext);
    IEnumerable<FileEntity> GetByDocument(long documentId);
    IEnumerable<FileEntity> GetFilesByStorageId(long storageId);
    void Update(FileEntity fileEntity);
    bool ContainsFilesInStorage(long storageId);
    ICollection<long> GetContainsFilesInStorage();
}

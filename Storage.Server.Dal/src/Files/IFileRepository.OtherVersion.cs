/*
 * Manages file records: listing and counting by GetFileListOptions, batch saves with an optional
 * temporary flag, lookups by id, id list, document and storage, and updates of directory, owners,
 * storage assignment and the local flag.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IFileRepository
{
    void UpdateIsLocal(long id, bool isLocal = false);
    void UpdateOwners(List<long> ids, long userId);

    List<FileEntity> Get(GetFileListOptions options);
    long Count(GetFileListOptions options);

    List<FileEntity> Save(List<FileEntity> items, bool isTemporary = false);

    void UpdateDirectory(long id, long directoryId);

    List<long> GetFilesWithoutStorageId(int limit, long lastId);

    /// <summary>
    /// This overload returns only ids and can be capped by limit; the overload that takes storageId
    /// alone returns whole entities.
    /// </summary>
    ICollection<long> GetFilesByStorageId(long storageId, int? limit = null);

    void UpdateStorage(List<long> ids, long storageId);

    FileEntity Get(long id);

    /// <summary>
    /// Получение файлов по идентификаторам
    /// </summary>
    /// <returns>Идентификаторы файлов</returns>
    List<FileEntity> GetByIds(List<long> ids);

    bool Delete(long id, ISessionContext? sessionContext = null);

    IEnumerable<FileEntity> GetByDocument(long documentId);

    IEnumerable<FileEntity> GetFilesByStorageId(long storageId);

    void Update(FileEntity fileEntity);
    bool ContainsFilesInStorage(long storageId);
}

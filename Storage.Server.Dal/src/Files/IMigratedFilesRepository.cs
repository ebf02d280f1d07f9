/*
 * Records MigratedFileInfo entries per migrated file and origin storage. Delete can also take an
 * origin storage id, and DeleteRecord removes by record id. Both report with a bool.
 */
using System.Collections.Generic;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IMigratedFilesRepository
{
    MigratedFileInfo Add(MigratedFileInfo migratedFileInfo);
    ICollection<MigratedFileInfo> GetByFileId(long migratedFileId);
    ICollection<MigratedFileInfo> GetByOriginStorageId(long originStorageId);
    bool HasPendingSourceCopies(long originStorageId);
    ICollection<MigratedFileInfo> GetAll();
    bool Delete(long migratedFileId, long? originStorageId = null);
    bool DeleteRecord(long id);
}

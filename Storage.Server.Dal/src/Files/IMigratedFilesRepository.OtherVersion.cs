/*
 * Stores migrated-file records queried by file id or origin storage id; Delete can be narrowed by
 * an optional origin storage id and reports its outcome as a bool.
 */
using Storage.Server.Dal.Files.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.Files
{
    public interface IMigratedFilesRepository
    {
        MigratedFileInfo Add(MigratedFileInfo migratedFileInfo);

        ICollection<MigratedFileInfo> GetByFileId(long migratedFileId);

        ICollection<MigratedFileInfo> GetByOriginStorageId(long originStorageId);

        ICollection<MigratedFileInfo> GetAll();

        bool Delete(long migratedFileId, long? originStorageId = null);
    }
}

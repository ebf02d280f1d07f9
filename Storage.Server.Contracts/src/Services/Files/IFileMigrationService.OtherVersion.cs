/*
 * Migrates one file to a target storage and returns a bool, or migrates a batch with an optional
 * migration id and returns UserTasks.
 */
using Storage.Server.Contracts.Entities.Files;
using Storage.Server.Contracts.UserTasks;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Services.Files
{
    public interface IFileMigrationService
    {
        bool MigrateFile(long fileId, long targetStorageId);
        IEnumerable<UserTask> MigrateFilesBatch(IEnumerable<FileIdentifier> filesToMigrate, long? storageMigrationId);
    }
}

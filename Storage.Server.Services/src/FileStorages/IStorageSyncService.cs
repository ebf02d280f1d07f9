/*
 * Runs storage sync for a UserTask, with one method for folder files and one for files. The caller
 * supplies the target storage service, and file sync also receives a local storage factory.
 */
using Storage.Server.Contracts.UserTasks;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.FileStorages
{
    public interface IStorageSyncService
    {
        /// <summary>
        /// Синхронизирует файл для папки
        /// </summary>
        Task SyncFolderTaskAsync(UserTask task, FolderOriginalData folderInfo, IPersistFolderStorageService folderStorageService, CancellationToken cancellationToken);

        /// <summary>
        /// Синхронизирует файл
        /// </summary>
        Task SyncFileTaskAsync(UserTask task, FileOriginalData fileInfo, IPersistFileStorageService fileStorageService, IFileLocalStorageFactory fileLocalStorageFactory, CancellationToken cancellationToken);
    }
}

/*
 * Runs one sync attempt for a file inside a folder, or for a single file. It reads the source
 * stream from a local storage and passes it to the supplied persist service's SyncFileAsync. A
 * shared ConcurrentDictionary of in-flight keys stops the same file and storage pair from syncing
 * twice at once on this instance, and a duplicate call returns without touching the task. A
 * missing stream or an exception marks the task Failed, and the finally block re-queues it with
 * Retry incremented while Retry is below 1000, then saves it.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.FileStorages;
using Storage.Server.Dal.Files;

namespace Storage.Server.Services.Impl.FileStorages;

public sealed class StorageSyncService(
    ITaskRepository taskRepository,
    IFolderLocalStorageFactory folderLocalStorageFactory,
    ILogger<StorageSyncService> logger) : IStorageSyncService
{
    private readonly ITaskRepository _taskRepository = taskRepository;
    private readonly IFolderLocalStorageFactory _folderLocalStorageFactory = folderLocalStorageFactory;
    private readonly ILogger<StorageSyncService> _logger = logger;

    /// <summary>
    /// Only the presence of a key matters here; the byte value is unused. TryAdd is atomic, so only
    /// one caller wins a given key.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _syncLocks = new();
    /// <summary>
    /// Once Retry reaches 1000, a failed task is saved as Failed and is no longer re-queued.
    /// </summary>
    private readonly int _maxRetryCount = 1000;


    public async Task SyncFolderTaskAsync(
        UserTask task,
        FolderOriginalData folderInfo,
        IPersistFolderStorageService folderStorageService,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(folderStorageService);
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(folderInfo);

        string key = GetFolderKey(folderInfo);

        // A duplicate call returns before the try block, so the task is neither saved nor counted
        // as a retry.
        if (!_syncLocks.TryAdd(key, 0))
        {
            _logger.LogWarning("Sync for folder file is already running: {Key}", key);
            return;
        }

        try
        {
            // The folder path uses the factory held by this service, while the file path uses the
            // factory passed in by the caller.
            var localStorage = _folderLocalStorageFactory.Create(folderInfo.StorageName);
            var fileStream = localStorage.GetStream(folderInfo.StorageInfo);
            if (fileStream != null)
                await folderStorageService.SyncFileAsync(task, folderInfo, fileStream).ConfigureAwait(false);
            else
            {
                _logger.LogWarning(
                    "Folder sync stream not found. TaskId:{TaskId};FolderId:{FolderId};FileId:{FileId};StorageId:{StorageId};MachineKey:{MachineKey}",
                    task.Id, folderInfo.FolderId, folderInfo.FileId, folderInfo.StorageId, folderInfo.MachineKey);
                task.Message = "Folder sync stream not found";
                task.Status = UserTaskStatus.Failed;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error while syncing folder file. TaskId:{TaskId};FolderId:{FolderId};FileId:{FileId};StorageId:{StorageId};MachineKey:{MachineKey}",
                task.Id, folderInfo.FolderId, folderInfo.FileId, folderInfo.StorageId, folderInfo.MachineKey);
            task.Status = UserTaskStatus.Failed;
            task.Message = ex.Message;
        }
        finally
        {
            // The key is released before the save, so another attempt for the same item can begin
            // while this task is still being written.
            _syncLocks.TryRemove(key, out _);
            // For example, a Failed task with Retry 3 is saved as Queued with Retry 4, while one
            // with Retry 1000 stays Failed.
            if (task.Status == UserTaskStatus.Failed && task.Retry < _maxRetryCount)
            {
                task.Retry++;
                task.Status = UserTaskStatus.Queued;
            }

            _taskRepository.Save(task);
        }
    }

    public async Task SyncFileTaskAsync(
        UserTask task,
        FileOriginalData fileInfo,
        IPersistFileStorageService fileStorageService,
        IFileLocalStorageFactory fileLocalStorageFactory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(fileStorageService);
        ArgumentNullException.ThrowIfNull(fileLocalStorageFactory);
        ArgumentNullException.ThrowIfNull(fileInfo);

        string key = GetFileKey(fileInfo);

        if (!_syncLocks.TryAdd(key, 0))
        {
            _logger.LogWarning("Sync for file is already running: {Key}", key);
            return;
        }

        try
        {
            // When the file carries no ExternalId, the persist service derives one from FileId,
            // and that id locates the local stream.
            var externalId = fileInfo.ExternalId;
            if (string.IsNullOrWhiteSpace(externalId))
                externalId = fileStorageService.GetId(fileInfo.FileId);
            var localStorage = fileLocalStorageFactory.Create(fileInfo.StorageName);
            var fileStream = localStorage.GetStream(externalId);
            if (fileStream != null)
                await fileStorageService.SyncFileAsync(task, fileInfo, fileStream).ConfigureAwait(false);
            else
            {
                _logger.LogWarning(
                    "File sync stream not found. TaskId:{TaskId};FileId:{FileId};StorageId:{StorageId};MachineKey:{MachineKey};Retry:{Retry}",
                    task.Id, fileInfo.FileId, fileInfo.StorageId, fileInfo.MachineKey, task.Retry);
                // Unlike the folder path, no task message is set here when the stream is missing.
                task.Status = UserTaskStatus.Failed;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error while syncing file. TaskId:{TaskId};FileId:{FileId};StorageId:{StorageId};MachineKey:{MachineKey};Retry:{Retry}",
                task.Id, fileInfo.FileId, fileInfo.StorageId, fileInfo.MachineKey, task.Retry);
            task.Status = UserTaskStatus.Failed;
        }
        finally
        {
            _syncLocks.TryRemove(key, out _);
            if (task.Status == UserTaskStatus.Failed && task.Retry < _maxRetryCount)
            {
                task.Retry++;
                task.Status = UserTaskStatus.Queued;
            }

            _taskRepository.Save(task);
        }
    }


    private static string GetFolderKey(FolderOriginalData folderInfo)
    {
        // For example, "folder:5:file:9:storage:2". Folder keys start with "folder:" and file keys
        // with "file:", so the two kinds never collide in the shared dictionary.
        return $"folder:{folderInfo.FolderId}:file:{folderInfo.FileId}:storage:{folderInfo.StorageId}";
    }

    private static string GetFileKey(FileOriginalData fileInfo)
    {
        return $"file:{fileInfo.FileId}:storage:{fileInfo.StorageId}";
    }
}

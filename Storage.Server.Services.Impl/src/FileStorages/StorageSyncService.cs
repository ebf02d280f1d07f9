/*
 * Copies a folder entry's or a file's content from a local storage into a persistent storage
 * service as part of a user task, then records the outcome on the task. A concurrent dictionary
 * acts as a per-key guard, so on this instance only one sync per folder/file/storage or
 * file/storage key runs at a time. A second call for a busy key logs a warning and returns without
 * changing or saving the task. Every call that gets past the guard releases the key and saves the
 * task in its finally block. There an Error status becomes Canceled when the task is found
 * canceled, or goes back to Register with Retry incremented while Retry is below 1000.
 */
using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.FileStorages;

namespace Storage.Server.Services.Impl.FileStorages;

public sealed class StorageSyncService : IStorageSyncService
{
	private readonly ITaskRepository _taskRepository;
	private readonly IFolderLocalStorageFactory _folderLocalStorageFactory;
	private readonly ILogger<StorageSyncService> _logger;
	/// <summary>
	/// Set of keys whose sync is in progress; the byte value is unused and only the presence of a
	/// key matters.
	/// </summary>
	private readonly ConcurrentDictionary<string, byte> _syncLocks = new();
	/// <summary>
	/// Retry ceiling: a task failing at Retry 999 goes to 1000 and Register, but a failure at 1000
	/// leaves it saved as Error.
	/// </summary>
	private readonly int _maxRetryCount = 1000;

	public StorageSyncService(
		ITaskRepository taskRepository,
		IFolderLocalStorageFactory folderLocalStorageFactory,
		ILogger<StorageSyncService> logger)
	{
		_taskRepository = taskRepository;
		_folderLocalStorageFactory = folderLocalStorageFactory;
		_logger = logger;
	}

	public async Task SyncFolderTaskAsync(UserTask task, FolderOriginalData folderInfo,
		IPersistFolderStorageService folderStorageService, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(folderStorageService);
		ArgumentNullException.ThrowIfNull(task);
		ArgumentNullException.ThrowIfNull(folderInfo);

		var key = GetFolderKey(folderInfo);
		// TryAdd fails when the key is already present. The early return sits before the try, so
		// the finally block does not run and the task is neither modified nor saved.
		if (!_syncLocks.TryAdd(key, 0))
		{
			_logger.LogWarning("Sync for folder file is already running: {Key}", key);
			return;
		}

		try
		{
			var localStorage = _folderLocalStorageFactory.Create(folderInfo.StorageName);
			// A null stream means the local storage has nothing for this entry; execution then
			// falls through to mark the task as an error.
			var sourceStream = localStorage.GetStream(folderInfo.StorageInfo);
			if (sourceStream != null)
			{
				await folderStorageService.SyncFileAsync(task, folderInfo, sourceStream).ConfigureAwait(false);
				// Even on success the finally block still releases the key and saves the task with
				// whatever status it carries after SyncFileAsync.
				return;
			}

			_logger.LogWarning(
				"Folder sync stream not found. TaskId:{TaskId};FolderId:{FolderId};FileId:{FileId};StorageId:{StorageId};MachineKey:{MachineKey}",
				task.Id,
				folderInfo.FolderId,
				folderInfo.FileId,
				folderInfo.StorageId,
				folderInfo.MachineKey);
			task.Message = "Folder sync stream not found";
			task.Status = UserTaskStatus.Error;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				"Error while syncing folder file. TaskId:{TaskId};FolderId:{FolderId};FileId:{FileId};StorageId:{StorageId};MachineKey:{MachineKey}",
				task.Id,
				folderInfo.FolderId,
				folderInfo.FileId,
				folderInfo.StorageId,
				folderInfo.MachineKey);
			task.Status = UserTaskStatus.Error;
			task.Message = ex.Message;
		}
		finally
		{
			// The key is released before the save, so a throwing Save cannot leave the entry
			// locked.
			_syncLocks.TryRemove(key, out _);
			if (task.Status == UserTaskStatus.Error)
			{
				// Cancellation takes precedence over retrying; otherwise, for example, Retry 3
				// becomes 4 and the task returns to Register.
				if (PendingUploadTasks.IsCanceled(_taskRepository, task))
					task.Status = UserTaskStatus.Canceled;
				else if (task.Retry < _maxRetryCount)
				{
					task.Retry++;
					task.Status = UserTaskStatus.Register;
				}
			}

			// Reached on every path past the guard, including success and exhausted retries.
			_taskRepository.Save(task);
		}
	}

	/// <summary>
	/// Follows the same flow as the folder sync, but is keyed by file and storage only, and
	/// task.Message is left unchanged on failure.
	/// </summary>
	public async Task SyncFileTaskAsync(UserTask task, FileOriginalData fileInfo,
		IPersistFileStorageService fileStorageService, IFileLocalStorageFactory fileLocalStorageFactory,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(task);
		ArgumentNullException.ThrowIfNull(fileStorageService);
		ArgumentNullException.ThrowIfNull(fileLocalStorageFactory);
		ArgumentNullException.ThrowIfNull(fileInfo);

		var key = GetFileKey(fileInfo);
		if (!_syncLocks.TryAdd(key, 0))
		{
			_logger.LogWarning("Sync for file is already running: {Key}", key);
			return;
		}

		try
		{
			// An empty or whitespace ExternalId is replaced by the id the persist service returns
			// for FileId, and that id locates the local stream.
			var externalId = fileInfo.ExternalId;
			if (string.IsNullOrWhiteSpace(externalId))
				externalId = fileStorageService.GetId(fileInfo.FileId);
			var localStorage = fileLocalStorageFactory.Create(fileInfo.StorageName);
			var sourceStream = localStorage.GetStream(externalId);
			if (sourceStream != null)
			{
				await fileStorageService.SyncFileAsync(task, fileInfo, sourceStream).ConfigureAwait(false);
				return;
			}

			_logger.LogWarning(
				"File sync stream not found. TaskId:{TaskId};FileId:{FileId};StorageId:{StorageId};MachineKey:{MachineKey};Retry:{Retry}",
				task.Id,
				fileInfo.FileId,
				fileInfo.StorageId,
				fileInfo.MachineKey,
				task.Retry);
			task.Status = UserTaskStatus.Error;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				"Error while syncing file. TaskId:{TaskId};FileId:{FileId};StorageId:{StorageId};MachineKey:{MachineKey};Retry:{Retry}",
				task.Id,
				fileInfo.FileId,
				fileInfo.StorageId,
				fileInfo.MachineKey,
				task.Retry);
			task.Status = UserTaskStatus.Error;
		}
		finally
		{
			_syncLocks.TryRemove(key, out _);
			if (task.Status == UserTaskStatus.Error)
			{
				if (PendingUploadTasks.IsCanceled(_taskRepository, task))
					task.Status = UserTaskStatus.Canceled;
				else if (task.Retry < _maxRetryCount)
				{
					task.Retry++;
					task.Status = UserTaskStatus.Register;
				}
			}

			_taskRepository.Save(task);
		}
	}

	/// <summary>
	/// The folder key includes the folder id, so the same file in different folders syncs
	/// independently; the file key uses only the file and storage ids.
	/// </summary>
	private static string GetFolderKey(FolderOriginalData folderInfo)
	{
		return $"folder:{folderInfo.FolderId}:file:{folderInfo.FileId}:storage:{folderInfo.StorageId}";
	}

	private static string GetFileKey(FileOriginalData fileInfo)
	{
		return $"file:{fileInfo.FileId}:storage:{fileInfo.StorageId}";
	}
}

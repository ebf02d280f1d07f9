/*
 * Finds, cancels and re-checks registered upload tasks for files and folder-storage entries.
 * Lookup fetches Register-status tasks of one type, deserializes each task's JSON payload, and
 * filters by file id, external id and storage id. Cancel saves each task as canceled with a
 * reason. IsCanceled re-reads a task to get its current status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.FileStorages;

namespace Storage.Server.Services.Impl.FileStorages
{
    internal static class PendingUploadTasks
    {
        public static List<UserTask> GetFileTasks(
            ITaskRepository taskRepository,
            string fileId,
            string externalId,
            long? storageId)
        {
            ArgumentNullException.ThrowIfNull(taskRepository);
            // With neither id given, no task can match, so the repository is not queried.
            if (string.IsNullOrWhiteSpace(fileId) && string.IsNullOrWhiteSpace(externalId))
            {
                return new List<UserTask>();
            }

            // A task matches on either id. A blank parameter is never compared, so an empty fileId
            // cannot match a task whose FileId is empty.
            return GetTasks<FileOriginalData>(
                taskRepository,
                UserTaskType.UploadFileToStorage,
                data => IsSameStorage(data.StorageId, storageId)
                    && ((!string.IsNullOrWhiteSpace(fileId) && data.FileId == fileId)
                        || (!string.IsNullOrWhiteSpace(externalId) && data.ExternalId == externalId)));
        }

        public static List<UserTask> GetFolderTasks(ITaskRepository taskRepository, long fileId, long? storageId)
        {
            ArgumentNullException.ThrowIfNull(taskRepository);

            return GetTasks<FolderOriginalData>(
                taskRepository,
                UserTaskType.UploadFileToFolderStorage,
                data => data.FileId == fileId && IsSameStorage(data.StorageId, storageId));
        }

        /// <summary>
        /// Each task is changed in place and saved one by one; a null sequence cancels nothing.
        /// </summary>
        public static void Cancel(ITaskRepository taskRepository, IEnumerable<UserTask> tasks, string reason)
        {
            ArgumentNullException.ThrowIfNull(taskRepository);
            foreach (var task in tasks ?? Enumerable.Empty<UserTask>())
            {
                task.Status = UserTaskStatus.Canceled;
                task.Message = reason;
                taskRepository.Save(task);
            }
        }

        public static bool IsCanceled(ITaskRepository taskRepository, UserTask task)
        {
            // Unsaved tasks (Id of zero or less) and missing inputs are reported as not canceled.
            if (taskRepository == null || task == null || task.Id <= 0)
            {
                return false;
            }

            var current = taskRepository.Get(task.Id);
            return current?.Status == UserTaskStatus.Canceled;
        }

        private static List<UserTask> GetTasks<TData>(
            ITaskRepository taskRepository,
            UserTaskType type,
            Func<TData, bool> match) where TData : class
        {
            // A null result becomes an empty list, and the type is filtered again in memory.
            return (taskRepository.Get(-1, UserTaskStatus.Register, type) ?? new List<UserTask>())
                .Where(task => task.Type == type && Matches(task, match))
                .ToList();
        }

        private static bool Matches<TData>(UserTask task, Func<TData, bool> match) where TData : class
        {
            // Empty or malformed JSON counts as no match instead of failing the whole lookup.
            if (string.IsNullOrWhiteSpace(task.Json))
            {
                return false;
            }

            try
            {
                var data = JsonConvert.DeserializeObject<TData>(task.Json);
                return data != null && match(data);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static bool IsSameStorage(long? taskStorageId, long? storageId)
        {
            // A missing storage id on either side matches any storage: task 5 matches a query of 5
            // or null, but not 7.
            return !taskStorageId.HasValue || !storageId.HasValue || taskStorageId == storageId;
        }
    }
}

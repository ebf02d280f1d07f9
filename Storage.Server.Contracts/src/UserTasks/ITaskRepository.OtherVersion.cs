using System.Collections.Generic;

namespace Storage.Server.Contracts.UserTasks
{
    /// <summary>
    /// Storage for background user tasks. Several overloads of Get differ only in their parameters.
    /// </summary>
    public interface ITaskRepository
    {
        void AddLink(TaskLinked item);

        /// <summary>
        /// Links are filtered by both the task id and the owning user.
        /// </summary>
        List<TaskLinked> GetLinks(long id, long userId);

        /// <summary>
        /// Looks up a task by id alone, with no owner check. The two-argument Get adds the user.
        /// </summary>
        UserTask Get(long id);

		UserTask Save(UserTask item);
        
        /// <summary>
        /// Matches on a single status. GetActive covers active tasks.
        /// </summary>
        List<UserTask> Get(long userId, UserTaskStatus status);

        List<UserTask> Get(long userId, UserTaskStatus status, UserTaskType type);
        
        List<UserTask> GetActive(long userId);

        /// <summary>
        /// The argument order is userId then id, which is the reverse of GetLinks.
        /// </summary>
        UserTask Get(long userId, long id);

        /// <summary>
        /// Each null filter is skipped: no id means any task, and no status means any status.
        /// </summary>
        List<UserTask> GetByDeviceUid(string deviceUid, long? id = null, UserTaskStatus? status = null);

        /// <summary>
        /// A null type or null parentId drops that filter.
        /// </summary>
        List<UserTask> GetAll(long userId, UserTaskType? type = null, long? parentId = null);

        /// <summary>
        /// Child tasks of a batch task, such as the per-file tasks created by a migration batch.
        /// </summary>
        ICollection<UserTask> GetTasksByParentId(long parentId);

        ICollection<UserTask> GetTasksByType(UserTaskType taskType);

        /// <summary>
        /// Активная задача на файле
        /// </summary>
        /// <param name="fileId">Id файла</param>
        /// <param name="type">тип задачи</param>
        /// <returns>Активная задача или null, если таковой не найдено</returns>
        UserTask GetActiveTaskByFile(long fileId, UserTaskType type);

        /// <summary>
        /// Все задачи на файле, в том числе завершенные
        /// </summary>
        /// <param name="fileId">Id файла</param>
        /// <param name="type">тип задачи</param>
        /// <returns></returns>
        UserTask GetTaskByFileId(long fileId, UserTaskType type);

    }
}

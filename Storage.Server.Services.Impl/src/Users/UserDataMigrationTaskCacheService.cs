using System;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Users;

/// <summary>
/// Service do caches migration and task for user data migration background handler
/// </summary>
public sealed class UserDataMigrationTaskCacheService : IUserDataMigrationTaskCacheService
{
    /// <summary>
    /// Every lookup result is stored, including a null one, so under the cache's own rules a
    /// missing migration may be served from the cache and not queried again.
    /// </summary>
    private readonly ICache<long, UserDataMigrationModel> _migrationCache = new Cache<long, UserDataMigrationModel>(2);

    private readonly ICache<long, UserTask> _taskCache = new Cache<long, UserTask>(2);

    private readonly IUserDataMigrationsRepository _userDataMigrationsRepository;
    private readonly ITaskRepository _taskRepository;

    /// <summary>
    /// Initializes a new instance of the <see cref="UserDataMigrationTaskCacheService"/> class
    /// </summary>
    /// <param name="userDataMigrationsRepository">Instance of the class implementing <see cref="IUserDataMigrationsRepository"/></param>
    /// <param name="taskRepository">Instance of the class implementing <see cref="ITaskRepository"/></param>
    public UserDataMigrationTaskCacheService(IUserDataMigrationsRepository userDataMigrationsRepository, ITaskRepository taskRepository)
    {
        _userDataMigrationsRepository = userDataMigrationsRepository;
        _taskRepository = taskRepository;
    }

    /// <summary>
    /// Get migration by process task id
    /// </summary>
    /// <param name="processTaskId">Process task id</param>
    /// <returns>Instance of <see cref="UserDataMigrationModel"/></returns>
    public UserDataMigrationModel GetMigration(long processTaskId)
    {
        if (_migrationCache.TryGetValue(processTaskId, out var migration))
        {
            return migration;
        }

        // The migration is keyed by the process task id, not by its own id.
        migration = _userDataMigrationsRepository.GetByTaskId(processTaskId);

        _migrationCache.SetValue(processTaskId, migration);

        return migration;
    }

    /// <summary>
    /// Get task by process task id
    /// </summary>
    /// <param name="processTaskId">Process task id</param>
    /// <returns>Instance of <see cref="UserTask"/></returns>
    public UserTask GetTask(long processTaskId)
    {
        if (_taskCache.TryGetValue(processTaskId, out var task))
        {
            return task;
        }

        task = _taskRepository.Get(processTaskId);

        // The task is held until the cache expires it, so changes made elsewhere show up only
        // after expiry or an UpdateTask call.
        _taskCache.SetValue(processTaskId, task);

        return task;
    }

    /// <inheritdoc/>
    public void UpdateTask(UserTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        // Overwrites the cached entry with the caller's instance so later GetTask calls return the
        // updated state without a repository read.
        _taskCache.SetValue(task.Id, task);
    }
}

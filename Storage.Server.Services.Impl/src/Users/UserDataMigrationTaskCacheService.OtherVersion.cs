/*
 * Read-through caches for migration records and user tasks, both keyed by process task id and
 * built with expirationPeriodInSeconds set to 2. A cache miss loads from the repository and stores
 * the result. UpdateTask writes only to the cache, so GetTask calls within that period return the
 * updated object without reading the repository.
 */
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Users;
using System;

namespace Storage.Server.Services.Impl.Users;

public sealed class UserDataMigrationTaskCacheService : IUserDataMigrationTaskCacheService
{
	private readonly IUserDataMigrationsRepository _userDataMigrationsRepository;
	private readonly ITaskRepository _taskRepository;
	private readonly ICache<long, UserDataMigrationModel> _migrationCache = new Cache<long, UserDataMigrationModel>(expirationPeriodInSeconds: 2);
	private readonly ICache<long, UserTask> _taskCache = new Cache<long, UserTask>(expirationPeriodInSeconds: 2);

	public UserDataMigrationTaskCacheService(
		IUserDataMigrationsRepository userDataMigrationsRepository,
		ITaskRepository taskRepository)
	{
		_userDataMigrationsRepository = userDataMigrationsRepository;
		_taskRepository = taskRepository;
	}

	public UserDataMigrationModel GetMigration(long processTaskId)
	{
		if (_migrationCache.TryGetValue(processTaskId, out UserDataMigrationModel cachedMigration))
		{
			return cachedMigration;
		}

		UserDataMigrationModel migration = _userDataMigrationsRepository.GetByTaskId(processTaskId);

		// The repository result is passed to SetValue even when it is null.
		_migrationCache.SetValue(processTaskId, migration);

		return migration;
	}

	public UserTask GetTask(long processTaskId)
	{
		if (_taskCache.TryGetValue(processTaskId, out UserTask cachedTask))
		{
			return cachedTask;
		}

		UserTask task = _taskRepository.Get(processTaskId);

		_taskCache.SetValue(processTaskId, task);

		return task;
	}

	public void UpdateTask(UserTask task)
	{
		ArgumentNullException.ThrowIfNull(task);

		// The task is cached under its own Id, which must equal the processTaskId later passed to
		// GetTask for the update to be seen.
		_taskCache.SetValue(task.Id, task);
	}
}

using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Users.Models;

namespace Storage.Server.Services.Users;

/// <summary>
/// Сервис кеширования для получения информации о переносе данных пользователя
/// </summary>
public interface IUserDataMigrationTaskCacheService
{
	/// <summary>
	/// Метод обновления записи в кэше
	/// </summary>
	/// <param name="task">Задача</param>
	void UpdateTask(UserTask task);
	
	/// <summary>
	/// Получение метаданных задачи
	/// </summary>
	/// <param name="processTaskId">Id задачи</param>
	/// <returns>Метаданные</returns>
	UserDataMigrationModel GetMigration(long processTaskId);

	/// <summary>
	/// Reads the cached task under the same processTaskId key as GetMigration, so it reflects
	/// whatever UpdateTask last stored for that task.
	/// </summary>
	UserTask GetTask(long processTaskId);
}

using System.Collections.Generic;

namespace Storage.Server.Contracts.UserTasks
{
    /// <summary>
    /// Store for background tasks, including migration processes and their per-file child tasks.
    /// </summary>
    public interface ITaskRepository
    {
        void AddLink(TaskLinked item);
        List<TaskLinked> GetLinks(long id, long userId);
        UserTask Get(long id);
        UserTask Save(UserTask item);
        /// <summary>
        /// Cancel* methods stop migrations by quota, by user, by user batch or by task.
        /// </summary>
        void CancelQuotaMigrations(long quotaId);
        void CancelUserQuotaMigrations(long userId);
        void CancelUserQuotaMigrationsBatch(IReadOnlyCollection<long> userIds);
        void CancelMigrationProcess(long taskId);
		/// <summary>
		/// Атомарно добавляет дочернее задание миграции процесса по паре (process_id, entity_id).<para/>
		/// При конфликте существующее задание становится владельцем своего файла
		/// (MigrationFile), если владельца ещё нет.
		/// </summary>
		UserTask RegisterMigrationChild(UserTask task, out bool created);

		/// <summary>Регистрация группы дочерних заданий миграции пакетом.</summary>
		IReadOnlyList<UserTask> RegisterMigrationChildren(IReadOnlyList<UserTask> tasks);

		/// <summary>
		/// Пытается занять файл у дочернего задания.
		/// Итоги файла не попадают в итог процесса, пока файл занят.
		/// </summary>
		/// <param name="taskId">Идентификатор дочернего задания.</param>
		/// <param name="leaseToken">Жетон аренды файла.</param>
		/// <returns>Успешности постановки задания в работу.</returns>
		bool TryClaimMigrationFile(long taskId, string leaseToken);

		/// <summary>
		/// Подтверждает, что клиент продолжает держать аренду файла.
		/// </summary>
		/// <param name="taskId">Идентификатор дочернего задания.</param>
		/// <param name="leaseToken">Жетон аренды файла.</param>
		bool RenewMigrationFileLease(long taskId, string leaseToken);

		/// <summary>
		/// Освобождает файл дочернего задания после сохранения файла в хранилище и <para/>
		/// применения результата к владельцу файла внутри одной транзакции.
		/// </summary>
		/// <param name="taskId">Идентификатор дочернего задания.</param>
		/// <param name="leaseToken">Жетон аренды файла.</param>
		/// <param name="status">Результат обработки файла.</param>
		/// <param name="message">Сообщение о результате обработки файла.</param>
		bool FinishMigrationFile(long taskId, string leaseToken, UserTaskStatus status,
			string message);

		/// <summary>
		/// Продвигает курсор только у своего процесса и только по очищенным файлам.
		/// </summary>
		/// <param name="taskId">Идентификатор дочернего задания.</param>
		/// <param name="cursor">Курсор.</param>
		void AdvanceMigrationCursor(long taskId, long cursor);
		/// <summary>
		/// Возвращает процессы и дочерние задания, которых ещё не выполнял никто.
		/// </summary>
		/// <param name="afterId">Последний идентификатор, обработанный обработчиком.</param>
		/// <param name="limit">Количество заданий для обработки.</param>
		IReadOnlyList<UserTask> GetPendingMigrationTasks(long afterId, int limit);
		/// <summary>
		/// Returns aggregated child results for one parent.
		/// </summary>
		MigrationChildSummary GetMigrationChildSummary(long parentId);
		/// <summary>
		/// Writes only while the task is still active, so it does not overwrite a finished state.
		/// </summary>
		void SetMigrationStatusIfActive(long taskId, UserTaskStatus status, double percent);
		IReadOnlyList<UserTask> GetQuotaMigrationProcesses(int customerId, long beforeId, int limit);
		/// <summary>
		/// errorsOnly limits the page to failed children; afterId and limit page the results.
		/// </summary>
		IReadOnlyList<UserTask> GetMigrationChildren(long parentId, long afterId, int limit, bool errorsOnly);
		MigrationChildSummary GetMigrationProcessFileSummary(long processId);

        /// <summary>
        /// processed and failed are added to the counts; total is set only when given.
        /// </summary>
        UserTask AddProgress(long id, int processed, int failed, int? total = null);
        void SetStatus(long id, UserTaskStatus status, double percent);
        /// <summary>
        /// deltas are added to the counters under each key, for example the Entity codes.
        /// </summary>
        UserTask AddCounters(long id, IReadOnlyDictionary<string, int> deltas, int? total = null);
        /// <summary>
        /// Атомарно объединяет JSON-патч обёртки состояния в задание (segment-столбец)
        /// через jsonb_deep_merge. onlyIfActive - писать только пока задание в работе,
        /// иначе no-op (прогресс фонового задания для пользователей с истёкшей сессией).
        /// </summary>
        void MergeJson(long id, string patchJson, bool onlyIfActive = false);

        // Фоновая синхронизация из LDAP
        List<UserTask> GetLdapSyncByCustomer(int customerId, int limit);

        /// <summary>
        /// Get overloads are told apart by argument types: (long, long) is user and id, while
        /// Get(long) alone is by id.
        /// </summary>
        List<UserTask> Get(long userId, UserTaskStatus status);
        List<UserTask> Get(long userId, UserTaskStatus status, UserTaskType type);
        List<UserTask> GetActive(long userId);
        UserTask Get(long userId, long id);
        List<UserTask> GetByDeviceUid(string deviceUid, long? id = null, UserTaskStatus? status = null);
        /// <summary>
        /// Null type or parentId means no filter on that field.
        /// </summary>
        List<UserTask> GetAll(long userId, UserTaskType? type = null, long? parentId = null);
        List<UserTask> GetRecent(long userId, UserTaskType type, int limit);
        /// <summary>
        /// Returns the number of deleted finished tasks.
        /// </summary>
        int DeleteFinished(long userId, UserTaskType type, IReadOnlyCollection<long> ids);
        ICollection<UserTask> GetTasksByParentId(long parentId);
        ICollection<UserTask> GetTasksByType(UserTaskType taskType);
        /// <summary>
        /// Закрытые задания типа загрузки по группе машины клиента (DeviceUid LIKE key||'%'), одним запросом.
        /// Уже зачищенные (LocalCleared) исключены у источника - цикл идемпотентен.
        /// Статус ошибки не отдаётся: такие задания локально не чистятся.
        /// created - сильный порог от очереди: второй запрос чистит локально только закрытое раньше него,
        /// задания, закрывшегося внутри одной секунды, доберутся следующим циклом (зачистка идемпотентна).
        /// </summary>
        List<UserTask> GetDoneUploadTasks(UserTaskType type, string machineKey,
            System.DateTime createdBefore, long afterId, int limit);
        /// <summary>
        /// Returns the active task for the file, while GetTaskByFileId takes any status.
        /// </summary>
        UserTask GetActiveTaskByFile(long fileId, UserTaskType type);
        UserTask GetTaskByFileId(long fileId, UserTaskType type);
	}
}

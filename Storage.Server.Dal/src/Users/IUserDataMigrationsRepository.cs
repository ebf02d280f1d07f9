/*
 * Declares records of user data migrations, each tied to a process task id and optionally grouped
 * under a batch task id. Records are added, then updated by process task id for totals, end time
 * and rollback flag. They are read by id, by task, by batch, or through paged, filtered history
 * and batch listings.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Users.Models;

namespace Storage.Server.Dal.Users;

public interface IUserDataMigrationsRepository
{
    UserDataMigrationModel Add(UserDataMigrationModel entity);

    UserDataMigrationModel GetById(long id);

    UserDataMigrationModel GetByTaskId(long processTaskId);

    IEnumerable<UserDataMigrationModel> GetByBatchTaskId(long batchTaskId);

    /// <summary>
    /// История переносов. Фильтры AND: отправитель / получатель / инициатор, BatchTaskId.
    /// </summary>
    IEnumerable<UserDataMigrationModel> GetHistory(
        long? fromUserId, long? toUserId, long? actorUserId, long? batchTaskId, int offset, int limit);

    /// <summary>
    /// Takes the same filters as GetHistory without paging, so the two pair up for a page plus its
    /// total count.
    /// </summary>
    int CountHistory(long? fromUserId, long? toUserId, long? actorUserId, long? batchTaskId);

    /// <summary>
    /// Постраничный список BatchTaskId с учётом статусов задачи.
    /// </summary>
    IEnumerable<long> GetBatchTaskIds(
        long? actorUserId, IReadOnlyCollection<UserTaskStatus> statuses, int offset, int limit);

    int CountBatches(long? actorUserId, IReadOnlyCollection<UserTaskStatus> statuses);

    void SetRolledBack(long processTaskId, bool rolledBack);

    void UpdateTotals(long processTaskId, int totalFiles, long totalBytes);

    void SetEndTime(long processTaskId, DateTime endTime);
}

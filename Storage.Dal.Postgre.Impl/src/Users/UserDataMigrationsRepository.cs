/*
 * Records user data migrations in public.UserDataMigrations and reads them back for history and
 * batch views. Add writes a row when a migration starts and assigns its generated Id.
 * UpdateTotals, SetEndTime and SetRolledBack then change that row, keyed by its ProcessTaskId.
 * History paging uses GetHistory with CountHistory, and batch paging uses GetBatchTaskIds with
 * CountBatches. Each pair applies the same filters, so a page and its total count agree.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Dal.Postgre.Impl.Users;

/// <summary>
/// Journal repository for <c>public.UserDataMigrations</c> plus
/// joined history helpers.
/// </summary>
public sealed class UserDataMigrationsRepository : RepositoryBase, IUserDataMigrationsRepository
{
    /// <summary>
    /// Column list selected for <see cref="UserDataMigrationModel"/> hydration.
    /// </summary>
    private const string SelectQuery = "SELECT \"Id\",\"ProcessTaskId\",\"BatchTaskId\",\"FromUserId\",\"ToUserId\",\"MigrationType\",\"ActorUserId\",\"NextUserTaskId\",\"TotalFiles\",\"TotalBytes\",\"StartTime\",\"EndTime\",\"IsRolledBack\",\"FromUserName\",\"FromUserEmail\",\"ToUserName\",\"ToUserEmail\" FROM public.\"UserDataMigrations\"";

    /// <summary>
    /// Ctor.
    /// </summary>
    public UserDataMigrationsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <inheritdoc />
    public UserDataMigrationModel Add(UserDataMigrationModel entity)
    {
        // Each method uses its own connection, which is disposed when the method returns.
        using var connection = GetConnection();

        // EndTime and IsRolledBack are not written here; SetEndTime and SetRolledBack set them
        // later. RETURNING hands back the generated key, which is stored on the same entity object
        // that is returned.
        entity.Id = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""UserDataMigrations""
(""ProcessTaskId"",""BatchTaskId"",""FromUserId"",""ToUserId"",""MigrationType"",""ActorUserId"",""NextUserTaskId"",""TotalFiles"",""TotalBytes"",""StartTime"",
 ""FromUserName"",""FromUserEmail"",""ToUserName"",""ToUserEmail"")
VALUES (:ProcessTaskId,:BatchTaskId,:FromUserId,:ToUserId,:MigrationType,:ActorUserId,:NextUserTaskId,:TotalFiles,:TotalBytes,:StartTime,
        :FromUserName,:FromUserEmail,:ToUserName,:ToUserEmail)
RETURNING ""Id"";",
            new
            {
                entity.ProcessTaskId,
                entity.BatchTaskId,
                entity.FromUserId,
                entity.ToUserId,
                MigrationType = (int)entity.MigrationType,
                entity.ActorUserId,
                entity.NextUserTaskId,
                entity.TotalFiles,
                entity.TotalBytes,
                entity.StartTime,
                entity.FromUserName,
                entity.FromUserEmail,
                entity.ToUserName,
                entity.ToUserEmail
            });

        return entity;
    }

    /// <inheritdoc />
    public UserDataMigrationModel GetById(long id)
    {
        using var connection = GetConnection();

        // Returns null when no row has that Id.
        return connection.Query<UserDataMigrationModel>(
                SelectQuery + " WHERE \"Id\" = :id",
                new { id })
            .FirstOrDefault();
    }

    /// <inheritdoc />
    public UserDataMigrationModel GetByTaskId(long processTaskId)
    {
        using var connection = GetConnection();

        // Returns null when no migration is recorded for the process task.
        return connection.Query<UserDataMigrationModel>(
                SelectQuery + " WHERE \"ProcessTaskId\" = :processTaskId",
                new { processTaskId })
            .FirstOrDefault();
    }

    /// <inheritdoc />
    public IEnumerable<UserDataMigrationModel> GetByBatchTaskId(long batchTaskId)
    {
        using var connection = GetConnection();

        // Dapper buffers results by default, so the rows are read before the connection is
        // disposed at the end of the method.
        return connection.Query<UserDataMigrationModel>(
            SelectQuery + " WHERE \"BatchTaskId\" = :batchTaskId",
            new { batchTaskId });
    }

    /// <inheritdoc />
    public IEnumerable<UserDataMigrationModel> GetHistory(
        long? fromUserId,
        long? toUserId,
        long? actorUserId,
        long? batchTaskId,
        int offset,
        int limit)
    {
        using var connection = GetConnection();

        // A null argument turns its condition into TRUE, so it does not filter. The ::bigint cast
        // gives PostgreSQL a type for a parameter that arrives as null. Rows come newest first;
        // for example, offset 20 and limit 10 return the 21st to 30th rows.
        return connection.Query<UserDataMigrationModel>(
            SelectQuery + @"
WHERE (:fromUserId::bigint IS NULL OR ""FromUserId"" = :fromUserId)
  AND (:toUserId::bigint IS NULL OR ""ToUserId"" = :toUserId)
  AND (:actorUserId::bigint IS NULL OR ""ActorUserId"" = :actorUserId)
  AND (:batchTaskId::bigint IS NULL OR ""BatchTaskId"" = :batchTaskId)
ORDER BY ""StartTime"" DESC
LIMIT :limit OFFSET :offset",
            new { fromUserId, toUserId, actorUserId, batchTaskId, offset, limit });
    }

    /// <inheritdoc />
    public int CountHistory(long? fromUserId, long? toUserId, long? actorUserId, long? batchTaskId)
    {
        using var connection = GetConnection();

        // Uses the same four filters as GetHistory but no paging, so it gives the total row count
        // for the pages.
        return connection.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM public.""UserDataMigrations""
WHERE (:fromUserId::bigint IS NULL OR ""FromUserId"" = :fromUserId)
  AND (:toUserId::bigint IS NULL OR ""ToUserId"" = :toUserId)
  AND (:actorUserId::bigint IS NULL OR ""ActorUserId"" = :actorUserId)
  AND (:batchTaskId::bigint IS NULL OR ""BatchTaskId"" = :batchTaskId)",
            new { fromUserId, toUserId, actorUserId, batchTaskId });
    }

    /// <inheritdoc />
    public IEnumerable<long> GetBatchTaskIds(
        long? actorUserId,
        IReadOnlyCollection<UserTaskStatus> statuses,
        int offset,
        int limit)
    {
        var statusValues = ToStatusValues(statuses);

        using var connection = GetConnection();

        // The inner join on Tasks drops migrations whose process task has no Tasks row. Grouping
        // yields one id per batch, and the batch with the latest earliest start time comes first.
        // A null status array disables the status filter.
        return connection.Query<long>(
            @"SELECT m.""BatchTaskId""
FROM public.""UserDataMigrations"" m
JOIN public.""Tasks"" t ON t.""Id"" = m.""ProcessTaskId""
WHERE (:actorUserId::bigint IS NULL OR m.""ActorUserId"" = :actorUserId)
  AND (:statuses::int[] IS NULL OR t.""Status"" = ANY(:statuses))
GROUP BY m.""BatchTaskId""
ORDER BY MIN(m.""StartTime"") DESC
LIMIT :limit OFFSET :offset",
            new { actorUserId, statuses = statusValues, limit, offset });
    }

    /// <inheritdoc />
    public int CountBatches(long? actorUserId, IReadOnlyCollection<UserTaskStatus> statuses)
    {
        var statusValues = ToStatusValues(statuses);

        using var connection = GetConnection();

        // COUNT(DISTINCT) counts batches rather than migration rows, matching the grouping in
        // GetBatchTaskIds.
        return connection.ExecuteScalar<int>(
            @"SELECT COUNT(DISTINCT m.""BatchTaskId"")
FROM public.""UserDataMigrations"" m
JOIN public.""Tasks"" t ON t.""Id"" = m.""ProcessTaskId""
WHERE (:actorUserId::bigint IS NULL OR m.""ActorUserId"" = :actorUserId)
  AND (:statuses::int[] IS NULL OR t.""Status"" = ANY(:statuses))",
            new { actorUserId, statuses = statusValues });
    }

    /// <summary>
    /// Converts task statuses to their integer database values, or <c>null</c> when empty.
    /// </summary>
    private static int[] ToStatusValues(IReadOnlyCollection<UserTaskStatus> statuses)
    {
        // Null or empty input maps to null, which the queries treat as no status filter; for
        // example, two statuses give a two-element int array.
        return statuses is { Count: > 0 }
            ? statuses.Select(x => (int)x).ToArray()
            : null;
    }

    /// <inheritdoc />
    public void SetRolledBack(long processTaskId, bool rolledBack)
    {
        using var connection = GetConnection();

        // Every row with this ProcessTaskId is updated; if none exists, nothing changes.
        connection.Execute(
            @"UPDATE public.""UserDataMigrations"" SET ""IsRolledBack"" = :rolledBack WHERE ""ProcessTaskId"" = :processTaskId",
            new { processTaskId, rolledBack });
    }

    /// <inheritdoc />
    public void UpdateTotals(long processTaskId, int totalFiles, long totalBytes)
    {
        using var connection = GetConnection();
        // Overwrites both totals with the given values rather than adding to them.
        connection.Execute(
            @"UPDATE public.""UserDataMigrations"" SET ""TotalFiles"" = :totalFiles, ""TotalBytes"" = :totalBytes WHERE ""ProcessTaskId"" = :processTaskId",
            new { processTaskId, totalFiles, totalBytes });
    }

    /// <inheritdoc />
    public void SetEndTime(long processTaskId, System.DateTime endTime)
    {
        using var connection = GetConnection();

        // Sets the end time on every row for the process task.
        connection.Execute(
            @"UPDATE public.""UserDataMigrations"" SET ""EndTime"" = :endTime WHERE ""ProcessTaskId"" = :processTaskId",
            new { processTaskId, endTime });
    }
}

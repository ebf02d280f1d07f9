/*
 * Stores queued e-mail background tasks in PostgreSQL and moves them through their states.
 * CreateAsync inserts a task with database-side UTC timestamps and returns it carrying its new Id.
 * The two pending queries read WaitToRun tasks in ascending Id order up to a limit, one for a
 * single user e-mail and one for every task that is due. UpdateStatus and UpdateNextRun rewrite
 * fields of one task by Id, and each also refreshes UpdatedAtUtc.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;

namespace Storage.Dal.Postgre.Impl.Emails;

public sealed class EmailBackgroundTaskRepository : RepositoryBase, IEmailBackgroundTaskRepository
{
    public EmailBackgroundTaskRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Only Type, Status, UserEmailId and Payload come from the task; the other columns take their
    /// table defaults. The same instance is returned with Id set.
    /// </summary>
    public async Task<EmailBackgroundTask> CreateAsync(EmailBackgroundTask task, ISessionContext? ctx = null)
    {
        using (var connection = GetConnection(ctx))
        {
            var id = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO public."EmailBackgroundTasks" ("Type", "Status", "UserEmailId", "CreatedAtUtc", "UpdatedAtUtc", "Payload")
                VALUES (@Type, @Status, @UserEmailId, timezone('utc', now()), timezone('utc', now()), @Payload)
                RETURNING "Id"
                """,
                task).ConfigureAwait(false);

            task.Id = id;
            return task;
        }
    }

    /// <summary>
    /// Returns null when no row has that Id.
    /// </summary>
    public EmailBackgroundTask? GetById(long id, ISessionContext? ctx = null)
    {
        using (var connection = GetConnection(ctx))
        {
            return connection.Query<EmailBackgroundTask>(
                """
                SELECT "Id", "Type", "Status", "UserEmailId", "ProcessId", "CreatedAtUtc", "UpdatedAtUtc",
                       "NextRunAtUtc", "Payload", "LastError"
                FROM public."EmailBackgroundTasks" WHERE "Id" = @id
                """,
                new { id }).FirstOrDefault();
        }
    }

    /// <summary>
    /// Unlike GetPending, this ignores NextRunAtUtc, so tasks scheduled for later are included.
    /// </summary>
    public List<EmailBackgroundTask> GetPendingByUserEmail(long userEmailId, int limit, ISessionContext? ctx = null)
    {
        using (var connection = GetConnection(ctx))
        {
            return connection.Query<EmailBackgroundTask>(
                """
                SELECT "Id", "Type", "Status", "UserEmailId", "ProcessId", "CreatedAtUtc", "UpdatedAtUtc",
                       "NextRunAtUtc", "Payload", "LastError"
                FROM public."EmailBackgroundTasks"
                WHERE "UserEmailId" = @userEmailId AND "Status" = @status
                ORDER BY "Id" 
                LIMIT @limit
                """,
                new { userEmailId, status = (int)BackgroundTaskStatus.WaitToRun, limit }).ToList();
        }
    }

    /// <summary>
    /// A null NextRunAtUtc counts as due; with utcNow 12:00, a task due 11:59 is returned and one
    /// due 12:01 is not.
    /// </summary>
    public List<EmailBackgroundTask> GetPending(int limit, DateTime utcNow, ISessionContext? ctx = null)
    {
        using (var connection = GetConnection(ctx))
        {
            return connection.Query<EmailBackgroundTask>(
                """
                SELECT "Id", "Type", "Status", "UserEmailId", "ProcessId", "CreatedAtUtc", "UpdatedAtUtc",
                       "NextRunAtUtc", "Payload", "LastError"
                FROM public."EmailBackgroundTasks"
                WHERE "Status" = @status
                  AND ("NextRunAtUtc" IS NULL OR "NextRunAtUtc" <= @utcNow)
                ORDER BY "Id" 
                LIMIT @limit
                """,
                new { status = (int)BackgroundTaskStatus.WaitToRun, utcNow, limit }).ToList();
        }
    }

    /// <summary>
    /// The row is matched by Id alone, whatever its current Status; ProcessId and LastError are
    /// always overwritten, so passing null clears them.
    /// </summary>
    public void UpdateStatus(long taskId, BackgroundTaskStatus status, Guid? processId, string? lastError, ISessionContext? ctx = null)
    {
        using (var connection = GetConnection(ctx))
        {
            connection.Execute(
                """
                UPDATE public."EmailBackgroundTasks"
                SET "Status" = @status, "ProcessId" = @processId, "LastError" = @lastError,
                    "UpdatedAtUtc" = timezone('utc', now())
                WHERE "Id" = @taskId
                """,
                new { taskId, status = (int)status, processId, lastError });
        }
    }

    /// <summary>
    /// Passing null clears the schedule, which GetPending then treats as due at once.
    /// </summary>
    public void UpdateNextRun(long taskId, DateTime? nextRunAtUtc, ISessionContext? ctx = null)
    {
        using (var connection = GetConnection(ctx))
        {
            connection.Execute(
                """
                UPDATE public."EmailBackgroundTasks"
                SET "NextRunAtUtc" = @nextRunAtUtc, "UpdatedAtUtc" = timezone('utc', now())
                WHERE "Id" = @taskId
                """,
                new { taskId, nextRunAtUtc });
        }
    }
}

/*
 * Stores user tasks in the PostgreSQL Tasks table through Dapper, and links between tasks and
 * files in the TaskFiles table. Each public method opens its own connection with GetConnection,
 * runs its SQL and disposes the connection, so calls share no state apart from the read-only
 * select prefix. Besides plain saves and filtered reads, the code manages a migration tree linked
 * by ParentId: a root task, child tasks of type 22, and type 15 tasks under those children. Type
 * 15 tasks go through a claim, renew and finish cycle guarded by a lease token kept in the Json
 * column. Summary and paging queries build their counts and byte totals from statuses and from
 * values read out of that Json.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;


namespace Storage.Dal.Postgre.Impl.Messages;

/// <summary>
/// Gets its connection from the provider using the storage-server connection name. Every method
/// opens a connection for its own call only.
/// </summary>
public sealed class TaskRepository(IConnectionProvider connectionProvider) : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), ITaskRepository
{
    /// <summary>
    /// Inserts the task when Id is 0 and updates it otherwise, then returns the same instance with
    /// Id and OwnerId filled in.
    /// </summary>
    public UserTask Save(UserTask item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        using var connection = GetConnection();
        // A task saved without an owner becomes owned by its user, so queries that match on both
        // OwnerId and UserId (Get(userId, id), GetRecent, DeleteFinished) still find it.
        if (item.OwnerId == 0)
        {
            item.OwnerId = item.UserId;
        }
        // Status and Type are sent as ints because the table stores them as integers. The one
        // parameter object serves both the INSERT and the UPDATE.
        var param = new
        {
            item.Id,
            item.OwnerId,
            item.ParentId,
            Status = (int)item.Status,
            Type = (int)item.Type,
            item.UserId,
            item.Percent,
            item.Json,
            item.DeviceUid,
            item.Retry,
            item.Message
        };

        if (item.Id == 0)
        {
            // RETURNING "Id" gives back the generated key, which is written into the caller's
            // object.
            item.Id = connection
                .ExecuteScalar<long>(
                    "INSERT INTO public.\"Tasks\"  (\"UserId\" ,\"ParentId\",\"OwnerId\" ,\"Status\",\"Percent\" ,\"Type\",\"Json\",\"DeviceUid\",\"Retry\",\"Message\" )  SELECT  :UserId ,:ParentId,:OwnerId,:Status,:Percent ,:Type ,:Json,:DeviceUid,:Retry, :Message RETURNING \"Id\";",
                    param, commandType: CommandType.Text);
        }
        else
        {
            // An update writes only Status, Percent, Json, Retry and Message. UserId, OwnerId,
            // ParentId, Type and DeviceUid keep the values they were inserted with, even if the
            // caller changed them.
            connection.Execute("UPDATE public.\"Tasks\" SET \"Status\"=:Status,\"Percent\"=:Percent, \"Json\"=:Json,\"Retry\"=:Retry,\"Message\"=:Message   WHERE \"Id\"=:Id",
            param, commandType: CommandType.Text);
        }

        return item;
    }

    /// <summary>
    /// Cancels ClearDiskQuota tasks whose Json QuotaId equals quotaId and that are still Registered
    /// or Started. Tasks already finished are left as they are.
    /// </summary>
    public void CancelQuotaMigrations(long quotaId)
    {
        using var connection = GetConnection();
        // The QuotaId value is cast to bigint. A row whose Json is not valid JSON, or whose
        // QuotaId is not a number, makes the whole statement fail.
        connection.Execute(
            "UPDATE public.\"Tasks\" SET \"Status\" = :canceled\n" +
            "WHERE \"Type\" = :type AND \"Status\" IN (:registered, :started)\n" +
            "AND (\"Json\"::jsonb->>'QuotaId')::bigint = :quotaId",
            new { quotaId, type = (int)UserTaskType.ClearDiskQuota,
                canceled = (int)UserTaskStatus.Canceled,
                registered = (int)UserTaskStatus.Registered,
                started = (int)UserTaskStatus.Started });
    }

    // Отменяет активные переезды этого пользователя.
    public void CancelUserQuotaMigrations(long userId)
    {
        using var connection = GetConnection();
        // Two kinds of rows are cancelled, both only while in status 1 or 2: type 22 tasks that
        // belong to the user directly, and type 21 tasks whose Json SingleUserId names the user.
        connection.Execute(
            "UPDATE public.\"Tasks\" SET \"Status\" = :canceled\n" +
            "WHERE \"Status\" IN (1, 2) AND (\n" +
            "    (\"Type\" = 22 AND \"UserId\" = :userId)\n" +
            "    OR (\"Type\" = 21 AND (\"Json\"::jsonb->>'SingleUserId')::bigint = :userId))",
            new { userId, canceled = (int)UserTaskStatus.Canceled });
    }

    // Пакетная версия: один вызов отменяет переезды сразу для всех
    // переданных пользователей.
    public void CancelUserQuotaMigrationsBatch(System.Collections.Generic.IReadOnlyCollection<long> userIds)
    {
        // An empty set returns before a connection is opened, so no round trip is made.
        if (userIds.Count == 0)
        {
            return;
        }

        using var connection = GetConnection();
        // The ids are sent as one array and matched with ANY, so any number of users costs a
        // single UPDATE.
        connection.Execute(
            "UPDATE public.\"Tasks\" SET \"Status\" = :canceled\n" +
            "WHERE \"Status\" IN (1, 2) AND (\n" +
            " (\"Type\" = 22 AND \"UserId\" = ANY(:userIds)) OR\n" +
            " (\"Type\" = 21 AND (\"Json\"::jsonb->>'SingleUserId')::bigint = ANY(:userIds)))",
            new { userIds = userIds.ToArray(), canceled = (int)UserTaskStatus.Canceled });
    }

    /// <summary>
    /// Cancels a migration root together with its descendants in one statement.
    /// </summary>
    public void CancelMigrationProcess(long taskId)
    {
        using var connection = GetConnection();
        // Each CTE feeds the next through RETURNING. Children are cancelled only if the root was
        // actually updated, and type 15 tasks only under children that were cancelled. All CTEs of
        // one statement see the same snapshot, so chaining through RETURNING is how the later
        // steps learn which rows the earlier steps changed. Type 15 tasks already in status 2 are
        // not touched.
        connection.Execute(
            "WITH root AS (\n" +
            "    UPDATE public.\"Tasks\" SET \"Status\" = :canceled\n" +
            "    WHERE \"Id\" = :taskId AND \"Type\" = :type AND \"Status\" IN (1, 2)\n" +
            "    RETURNING \"Id\"\n" +
            "), users AS (\n" +
            "    UPDATE public.\"Tasks\" u SET \"Status\" = :canceled\n" +
            "    WHERE u.\"ParentId\" IN (SELECT \"Id\" FROM root) AND u.\"Type\" = 22\n" +
            "      AND u.\"Status\" IN (1, 2)\n" +
            "    RETURNING u.\"Id\"\n" +
            ")\n" +
            "UPDATE public.\"Tasks\" f SET \"Status\" = :canceled\n" +
            "WHERE f.\"ParentId\" IN (SELECT \"Id\" FROM users) AND f.\"Type\" = 15\n" +
            "  AND f.\"Status\" = 1",
            new { taskId, canceled = (int)UserTaskStatus.Canceled,
                type = (int)UserTaskType.ClearDiskQuota });
    }

    /// <summary>
    /// Inserts one child of a migration, or finds the child that already exists. created tells the
    /// caller which of the two happened.
    /// </summary>
    public UserTask RegisterMigrationChild(UserTask task, out bool created)
    {
        ArgumentNullException.ThrowIfNull(task, nameof(task));
        using var connection = GetConnection();
        // ON CONFLICT DO NOTHING returns no row when a unique constraint rejects the insert.
        // QueryFirstOrDefault then gives 0, which is how a duplicate is detected.
        var id = connection.QueryFirstOrDefault<long>(
            "INSERT INTO public.\"Tasks\"\n(\"ParentId\", \"UserId\", \"OwnerId\", \"Status\", \"Type\", \"Json\", \"DeviceUid\")\n" +
            "VALUES (:ParentId, :UserId, :OwnerId, :Status, :Type, :Json, :DeviceUid)\nON CONFLICT DO NOTHING RETURNING \"Id\"",
            new
            {
                task.ParentId,
                task.UserId,
                OwnerId = task.OwnerId == 0 ? task.UserId : task.OwnerId,
                Status = (int)task.Status,
                Type = (int)task.Type,
                task.Json,
                task.DeviceUid
            });
        created = id > 0;
        if (!created)
        {
            // Looks up the existing row under the same parent and type. Type 22 children are
            // matched by UserId and all other types by DeviceUid. Example: re-registering user 7
            // under parent 100 with type 22 finds the row with ParentId 100 and UserId 7.
            id = connection.QueryFirstOrDefault<long>(
                "SELECT \"Id\" FROM public.\"Tasks\"\nWHERE \"ParentId\" = :parentId AND \"Type\" = :type\n" +
                "AND CASE WHEN :type = 22 THEN \"UserId\" = :userId ELSE \"DeviceUid\" = :deviceUid END\nLIMIT 1",
                new { parentId = task.ParentId, type = (int)task.Type, userId = task.UserId, deviceUid = task.DeviceUid });
        }

        task.Id = id;
        // An id of 0 at this point means the insert was skipped and no matching row was found, so
        // the method throws instead of returning a task without a key.
        return id == 0 ? throw new InvalidOperationException("Не удалось зарегистрировать дочернюю задачу переноса") : task;
    }

    /// <summary>
    /// Registers a page of children in one INSERT and returns only the rows actually created. Rows
    /// skipped by a conflict are not in the result.
    /// </summary>
    public IReadOnlyList<UserTask> RegisterMigrationChildren(IReadOnlyList<UserTask> tasks)
    {
        // A null or empty page returns an empty list without touching the database.
        if (tasks == null || tasks.Count == 0)
        {
            return [];
        }

        var first = tasks[0];
        // The SQL takes ParentId and Type once, from the first task, and writes a literal status
        // of 1. A page that mixes parents or types, or holds a task not in Registered status, is
        // therefore rejected rather than stored wrongly.
        if (tasks.Any(x => x.ParentId != first.ParentId || x.Type != first.Type || x.Status != UserTaskStatus.Registered))
        {
            throw new ArgumentException("Страница дочерних заданий должна иметь одного родителя и тип", nameof(tasks));
        }

        using var connection = GetConnection();
        // Ids are drawn from the table's serial sequence before the insert, so a type 15 row can
        // write its own id into its Json as TaskId within the same statement. unnest pairs the
        // three arrays position by position, one row per task. Sequence values drawn for rows that
        // then conflict are used up.
        return connection.Query<UserTask>(
            "WITH input AS (\n" +
            "    SELECT nextval(pg_get_serial_sequence('public.\"Tasks\"', 'Id')) AS id,\n" +
            "           v.\"UserId\", v.\"Json\", v.\"DeviceUid\"\n" +
            "    FROM unnest(CAST(:userIds AS bigint[]), CAST(:jsons AS text[]),\n" +
            "                CAST(:deviceUids AS text[])) AS v(\"UserId\", \"Json\", \"DeviceUid\")\n" +
            ")\n" +
            "INSERT INTO public.\"Tasks\" (\"Id\", \"ParentId\", \"UserId\", \"OwnerId\",\n" +
            "    \"Status\", \"Type\", \"Json\", \"DeviceUid\")\n" +
            "SELECT i.id, :parentId, i.\"UserId\", i.\"UserId\", 1, :type,\n" +
            "       CASE WHEN :type = 15 THEN jsonb_set(i.\"Json\"::jsonb, '{TaskId}', to_jsonb(i.id))::text\n" +
            "            ELSE i.\"Json\" END,\n" +
            "       i.\"DeviceUid\" FROM input i\n" +
            "ON CONFLICT DO NOTHING\n" +
            "RETURNING \"Id\", \"ParentId\", \"UserId\", \"OwnerId\", \"Status\", \"Type\", \"Json\", \"DeviceUid\"",
            new
            {
                parentId = first.ParentId,
                type = (int)first.Type,
                userIds = tasks.Select(x => x.UserId).ToArray(),
                jsons = tasks.Select(x => x.Json).ToArray(),
                deviceUids = tasks.Select(x => x.DeviceUid).ToArray()
            }).ToList();
    }

    /// <summary>
    /// Tries to take a type 15 task for processing under a lease. It returns true only when exactly
    /// one row was updated, so at most one caller wins the same task.
    /// </summary>
    public bool TryClaimMigrationFile(long taskId, string leaseToken)
    {
        using var connection = GetConnection();
        // A task can be taken when it is in status 1, or in status -1 with fewer than 3 retries,
        // or in status 2 with a StartedAtUtc older than 30 minutes. A missing StartedAtUtc falls
        // back to the row Timestamp. Example: started 31 minutes ago and never renewed, it can be
        // taken by another lease token.
        return connection.Execute(
            "UPDATE public.\"Tasks\"\n" +
            "SET \"Status\" = 2,\n" +
            "    \"Json\" = (\"Json\"::jsonb || jsonb_build_object(\n" +
            "        'StartedAtUtc', timezone('utc', now())::text, 'LeaseToken', :leaseToken))::text\n" +
            "WHERE \"Id\" = :taskId AND \"Type\" = 15 AND \"DeviceUid\" IS NOT NULL\n" +
            "AND (\"Status\" = 1 OR (\"Status\" = -1 AND \"Retry\" < 3)\n" +
            "    OR (\"Status\" = 2 AND COALESCE((\"Json\"::jsonb->>'StartedAtUtc')::timestamp,\n" +
            "        \"Timestamp\") < timezone('utc', now()) - interval '30 minutes'))\n" +
            "AND EXISTS (SELECT 1 FROM public.\"Tasks\" u JOIN public.\"Tasks\" p\n" +
            "    ON p.\"Id\" = u.\"ParentId\"\n" +
            "    WHERE u.\"Id\" = \"Tasks\".\"ParentId\"\n" +
            "      AND u.\"Status\" IN (1, 2) AND p.\"Status\" IN (1, 2))",
            new { taskId, leaseToken }) == 1;
    }

    /// <summary>
    /// Moves StartedAtUtc to now while the caller still holds the lease. A long-running worker must
    /// keep calling this so the 30-minute window in TryClaimMigrationFile does not hand its task to
    /// someone else.
    /// </summary>
    public bool RenewMigrationFileLease(long taskId, string leaseToken)
    {
        using var connection = GetConnection();
        // Matching on LeaseToken means a worker whose task was taken over gets false and should
        // stop.
        return connection.Execute(
            "UPDATE public.\"Tasks\" f\n" +
            "SET \"Json\" = jsonb_set(f.\"Json\"::jsonb, '{StartedAtUtc}',\n" +
            "    to_jsonb(timezone('utc', now())::text))::text\n" +
            "WHERE f.\"Id\" = :taskId AND f.\"Status\" = 2\n" +
            "AND f.\"Json\"::jsonb->>'LeaseToken' = :leaseToken",
            new { taskId, leaseToken }) == 1;
    }

    /// <summary>
    /// Writes the final status and message only if the task is still in status 2 under this lease
    /// token, and returns whether that happened.
    /// </summary>
    public bool FinishMigrationFile(long taskId, string leaseToken, UserTaskStatus status, string message)
    {
        using var connection = GetConnection();
        // A status of -1 adds one to Retry. Example: a third failure moves Retry from 2 to 3,
        // after which neither TryClaimMigrationFile nor GetPendingMigrationTasks offers the task
        // again.
        return connection.Execute(
            "UPDATE public.\"Tasks\" f\n" +
            "SET \"Status\" = :status, \"Retry\" = f.\"Retry\" + CASE WHEN :status = -1 THEN 1 ELSE 0 END,\n" +
            "    \"Message\" = :message\n" +
            "WHERE f.\"Id\" = :taskId AND f.\"Status\" = 2\n" +
            "AND f.\"Json\"::jsonb->>'LeaseToken' = :leaseToken",
            new { taskId, leaseToken, status = (int)status, message }) == 1;
    }

    /// <summary>
    /// Stores a Cursor in the Json that can only grow. Example: stored 500 and passed 300 keeps
    /// 500, while passed 800 stores 800. A missing Cursor counts as 0.
    /// </summary>
    public void AdvanceMigrationCursor(long taskId, long cursor)
    {
        using var connection = GetConnection();
        // Only tasks in status 1 or 2 are changed. Calls on other tasks change nothing and report
        // nothing.
        connection.Execute(
            "UPDATE public.\"Tasks\"\n" +
            "SET \"Json\" = jsonb_set(\"Json\"::jsonb, '{Cursor}',\n" +
            "to_jsonb(GREATEST(COALESCE((\"Json\"::jsonb->>'Cursor')::bigint, 0), :cursor)))::text\n" +
            "WHERE \"Id\" = :taskId AND \"Status\" IN (1, 2)",
            new { taskId, cursor });
    }

    /// <summary>
    /// Keyset paging by Id: pass the last Id of the previous page as afterId. limit is clamped to
    /// 1..500, so 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    public IReadOnlyList<UserTask> GetPendingMigrationTasks(long afterId, int limit)
    {
        using var connection = GetConnection();
        // Returns type 21 and 22 tasks in status 1 or 2, and type 15 tasks under the same rules
        // TryClaimMigrationFile uses to take them. Rows written within the last minute are left
        // out.
        return connection.Query<UserTask>(
            "SELECT \"Id\", \"ParentId\", \"UserId\", \"OwnerId\", \"Type\", \"Status\", \"Json\", \"DeviceUid\"\n" +
            "FROM public.\"Tasks\" WHERE \"Id\" > :afterId\n" +
            "AND ((\"Type\" IN (21, 22) AND \"Status\" IN (1, 2))\n" +
            "    OR (\"Type\" = 15 AND \"DeviceUid\" IS NOT NULL AND\n" +
            "        (\"Status\" = 1 OR (\"Status\" = -1 AND \"Retry\" < 3)\n" +
            "         OR (\"Status\" = 2 AND COALESCE((\"Json\"::jsonb->>'StartedAtUtc')::timestamp,\n" +
            "             \"Timestamp\") < timezone('utc', now()) - interval '30 minutes'))\n" +
            "        AND EXISTS (SELECT 1 FROM public.\"Tasks\" u\n" +
            "            JOIN public.\"Tasks\" p ON p.\"Id\" = u.\"ParentId\"\n" +
            "            WHERE u.\"Id\" = \"Tasks\".\"ParentId\" AND u.\"Status\" IN (1, 2)\n" +
            "              AND p.\"Status\" IN (1, 2))))\n" +
            "AND \"Timestamp\" < timezone('utc', now()) - interval '1 minute'\n" +
            "ORDER BY \"Id\" LIMIT :limit", new { afterId, limit = Math.Clamp(limit, 1, 500) }).ToList();
    }

    /// <summary>
    /// Counts and totals the direct children of one parent. Because the query uses aggregates with
    /// no GROUP BY, it always returns exactly one row, with zeros when the parent has no children.
    /// </summary>
    public MigrationChildSummary GetMigrationChildSummary(long parentId)
    {
        using var connection = GetConnection();
        // Active counts tasks in status 1 or 2, plus type 15 tasks in status -1 that still have
        // retries left. In Errors, a type 22 child in status 4 counts only when it has no type 15
        // child in status -1 or 4. Byte totals read Size from the Json of type 15 children, and
        // DoneBytes counts only those in status 3.
        return connection.QuerySingle<MigrationChildSummary>(
            "SELECT COUNT(*) AS \"Total\",\n" +
            "COUNT(*) FILTER (WHERE \"Status\" IN (1, 2) OR (\"Type\" = 15 AND \"Status\" = -1 AND \"Retry\" < 3)) AS \"Active\",\n" +
            "COUNT(*) FILTER (WHERE \"Status\" = -1 OR (\"Status\" = 4 AND\n" +
            "    (\"Type\" <> 22 OR NOT EXISTS (SELECT 1 FROM public.\"Tasks\" f\n" +
            "     WHERE f.\"ParentId\" = \"Tasks\".\"Id\" AND f.\"Type\" = 15 AND f.\"Status\" IN (-1, 4))))) AS \"Errors\",\n" +
            "COALESCE(SUM(CASE WHEN \"Type\" = 15 THEN COALESCE((\"Json\"::jsonb->>'Size')::bigint, 0) ELSE 0 END), 0) AS \"TotalBytes\",\n" +
            "COALESCE(SUM(CASE WHEN \"Type\" = 15 AND \"Status\" = 3 THEN COALESCE((\"Json\"::jsonb->>'Size')::bigint, 0) ELSE 0 END), 0) AS \"DoneBytes\"\n" +
            "FROM public.\"Tasks\" WHERE \"ParentId\" = :parentId", new { parentId });
    }

    /// <summary>
    /// Changes status and percent only while the task is still in status 1 or 2, so a task already
    /// finished or cancelled keeps its last state.
    /// </summary>
    public void SetMigrationStatusIfActive(long taskId, UserTaskStatus status, double percent)
    {
        using var connection = GetConnection();
        connection.Execute("UPDATE public.\"Tasks\" SET \"Status\" = :status, \"Percent\" = :percent\n" +
            "WHERE \"Id\" = :taskId AND \"Status\" IN (1, 2)", new { taskId, status = (int)status, percent });
    }

    /// <summary>
    /// Pages type 21 tasks of one customer from newest to oldest, each with per-user and per-file
    /// totals attached.
    /// </summary>
    public IReadOnlyList<UserTask> GetQuotaMigrationProcesses(int customerId, long beforeId, int limit)
    {
        using var connection = GetConnection();
        // The page is picked first, and the LATERAL subqueries then run once per picked row. The u
        // subquery counts type 22 children; the f subquery joins them to their type 15 children.
        // MigrationErrors adds user-level and file-level errors together.
        return connection.Query<UserTask>(
            "WITH page AS (\n" +
            "    SELECT \"Id\", \"Status\", \"Type\", \"Json\", \"Percent\", \"Timestamp\"\n" +
            "    FROM public.\"Tasks\" WHERE \"Type\" = 21 AND \"Id\" < :beforeId\n" +
            "    AND (\"Json\"::jsonb->>'CustomerId')::integer = :customerId\n" +
            "    ORDER BY \"Id\" DESC LIMIT :limit\n" +
            ")\n" +
            "SELECT p.*, COALESCE(u.cnt, 0) AS \"MigrationUsers\",\n" +
            "       COALESCE(u.active, 0) AS \"MigrationActive\",\n" +
            "       COALESCE(u.errors, 0) + COALESCE(f.errors, 0) AS \"MigrationErrors\",\n" +
            "       COALESCE(f.cnt, 0) AS \"MigrationFiles\",\n" +
            "       COALESCE(f.bytes, 0) AS \"MigrationTotalBytes\",\n" +
            "       COALESCE(f.done_bytes, 0) AS \"MigrationDoneBytes\"\n" +
            "FROM page p\n" +
            "LEFT JOIN LATERAL (\n" +
            "    SELECT COUNT(*) cnt,\n" +
            "           COUNT(*) FILTER (WHERE \"Status\" IN (1, 2)) active,\n" +
            "           COUNT(*) FILTER (WHERE \"Status\" = -1 OR (\"Status\" = 4 AND\n" +
            "              NOT EXISTS (SELECT 1 FROM public.\"Tasks\" f WHERE f.\"ParentId\" = u.\"Id\"\n" +
            "                AND f.\"Type\" = 15 AND f.\"Status\" IN (-1, 4)))) errors\n" +
            "    FROM public.\"Tasks\" u WHERE u.\"ParentId\" = p.\"Id\" AND u.\"Type\" = 22\n" +
            ") u ON true\n" +
            "LEFT JOIN LATERAL (\n" +
            "    SELECT COUNT(*) cnt,\n" +
            "           COUNT(*) FILTER (WHERE f.\"Status\" IN (-1, 4)) errors,\n" +
            "           COALESCE(SUM(COALESCE((f.\"Json\"::jsonb->>'Size')::bigint, 0)), 0) bytes,\n" +
            "           COALESCE(SUM(CASE WHEN f.\"Status\" = 3 THEN COALESCE((f.\"Json\"::jsonb->>'Size')::bigint, 0) ELSE 0 END), 0) done_bytes\n" +
            "    FROM public.\"Tasks\" x JOIN public.\"Tasks\" f ON f.\"ParentId\" = x.\"Id\" AND f.\"Type\" = 15\n" +
            "    WHERE x.\"ParentId\" = p.\"Id\" AND x.\"Type\" = 22\n" +
            ") f ON true\nORDER BY p.\"Id\" DESC",
            new
            {
                customerId,
                beforeId = beforeId <= 0 ? long.MaxValue : beforeId,
                limit = Math.Clamp(limit, 1, 100)
            }).ToList();
    }

    /// <summary>
    /// Pages the children of one parent in ascending Id after afterId. With errorsOnly, only failed
    /// children are listed, and a type 22 child is also listed when one of its type 15 children
    /// failed.
    /// </summary>
    public IReadOnlyList<UserTask> GetMigrationChildren(long parentId, long afterId, int limit, bool errorsOnly)
    {
        using var connection = GetConnection();
        // The p."Type" = 22 condition inside the LATERAL join means only type 22 rows get file
        // statistics. Other rows get zeros.
        return connection.Query<UserTask>(
            "WITH page AS (\n" +
            "    SELECT t.\"Id\", t.\"ParentId\", t.\"UserId\", t.\"Status\", t.\"Type\", t.\"Json\", t.\"Percent\", t.\"Message\", t.\"Timestamp\"\n" +
            "    FROM public.\"Tasks\" t WHERE t.\"ParentId\" = :parentId AND t.\"Id\" > :afterId\n" +
            "    -- Пользовательская задача видна в фильтре, если ошибся хотя бы один её файл.\n" +
            "    AND (NOT :errorsOnly OR t.\"Status\" IN (-1, 4) OR\n" +
            "         (t.\"Type\" = 22 AND EXISTS (SELECT 1 FROM public.\"Tasks\" f\n" +
            "          WHERE f.\"ParentId\" = t.\"Id\" AND f.\"Type\" = 15 AND f.\"Status\" IN (-1, 4))))\n" +
            "    ORDER BY t.\"Id\" LIMIT :limit\n" +
            ")\n" +
            "SELECT p.*, COALESCE(s.cnt, 0) AS \"MigrationFiles\",\n" +
            "       COALESCE(s.active, 0) AS \"MigrationActive\",\n" +
            "       COALESCE(s.errors, 0) AS \"MigrationErrors\",\n" +
            "       COALESCE(s.bytes, 0) AS \"MigrationTotalBytes\",\n" +
            "       COALESCE(s.done_bytes, 0) AS \"MigrationDoneBytes\"\n" +
            "FROM page p LEFT JOIN LATERAL (\n" +
            "    SELECT COUNT(*) cnt,\n" +
            "           COUNT(*) FILTER (WHERE f.\"Status\" IN (1, 2) OR (f.\"Status\" = -1 AND f.\"Retry\" < 3)) active,\n" +
            "           COUNT(*) FILTER (WHERE f.\"Status\" IN (-1, 4)) errors,\n" +
            "           COALESCE(SUM(COALESCE((f.\"Json\"::jsonb->>'Size')::bigint, 0)), 0) bytes,\n" +
            "           COALESCE(SUM(CASE WHEN f.\"Status\" = 3 THEN COALESCE((f.\"Json\"::jsonb->>'Size')::bigint, 0) ELSE 0 END), 0) done_bytes\n" +
            "    FROM public.\"Tasks\" f WHERE p.\"Type\" = 22 AND f.\"ParentId\" = p.\"Id\" AND f.\"Type\" = 15\n" +
            ") s ON true ORDER BY p.\"Id\"",
            new { parentId, afterId, errorsOnly, limit = Math.Clamp(limit, 1, 100) }).ToList();
    }

    /// <summary>
    /// Totals every type 15 task two levels under a process, through its type 22 children. Like the
    /// other summaries it returns one row, with zeros when nothing matches.
    /// </summary>
    public MigrationChildSummary GetMigrationProcessFileSummary(long processId)
    {
        using var connection = GetConnection();
        return connection.QuerySingle<MigrationChildSummary>(
            "SELECT COUNT(*) AS \"Total\",\n" +
            "COUNT(*) FILTER (WHERE f.\"Status\" IN (1, 2) OR (f.\"Status\" = -1 AND f.\"Retry\" < 3)) AS \"Active\",\n" +
            "COUNT(*) FILTER (WHERE f.\"Status\" IN (-1, 4)) AS \"Errors\",\n" +
            "COALESCE(SUM(COALESCE((f.\"Json\"::jsonb->>'Size')::bigint, 0)), 0) AS \"TotalBytes\",\n" +
            "COALESCE(SUM(CASE WHEN f.\"Status\" = 3 THEN COALESCE((f.\"Json\"::jsonb->>'Size')::bigint, 0) ELSE 0 END), 0) AS \"DoneBytes\"\n" +
            "FROM public.\"Tasks\" u JOIN public.\"Tasks\" f ON f.\"ParentId\" = u.\"Id\"\n" +
            "WHERE u.\"ParentId\" = :processId AND u.\"Type\" = 22 AND f.\"Type\" = 15", new { processId });
    }

    /// <summary>
    /// Adds processed and failed deltas to the counters in the task's Json and returns the updated
    /// row. It returns null when no task has that id.
    /// </summary>
    public UserTask AddProgress(long id, int processed, int failed, int? total = null)
    {
        using var connection = GetConnection();
        // FOR UPDATE locks the row, so concurrent calls add one after another instead of
        // overwriting each other's sums. Empty or null Json starts from {}. When total is given it
        // replaces the stored total. Percent is held at 99 or below. Example: total 200, processed
        // 150, failed 10 gives round(160 × 100 / 200) = 80. When there is no positive total,
        // Percent stays unchanged. Message receives the same JSON text.
        return connection.QueryFirstOrDefault<UserTask>(
            @"
WITH j AS (
	SELECT ""Id"", COALESCE(NULLIF(""Json"", ''), '{}')::jsonb AS d
	FROM public.""Tasks"" WHERE ""Id"" = :id FOR UPDATE
), n AS (
	SELECT ""Id"",
		CASE WHEN CAST(:total AS integer) IS NULL THEN d
			ELSE d || jsonb_build_object('total', CAST(:total AS integer)) END
		|| jsonb_build_object(
			'processed', COALESCE((d->>'processed')::int, 0) + :processed,
			'failed', COALESCE((d->>'failed')::int, 0) + :failed) AS d
	FROM j
)
UPDATE public.""Tasks"" t
SET ""Json"" = n.d::text,
	""Message"" = n.d::text,
	""Percent"" = CASE WHEN COALESCE((n.d->>'total')::int, 0) > 0
		THEN LEAST(99, round((((n.d->>'processed')::int + (n.d->>'failed')::int) * 100.0) / (n.d->>'total')::int))
		ELSE t.""Percent"" END
FROM n
WHERE t.""Id"" = n.""Id""
RETURNING t.""Id"", t.""ParentId"", t.""UserId"", t.""OwnerId"", t.""Status"", t.""Type"", t.""Json"", t.""DeviceUid"", t.""Retry"", t.""Percent"", t.""Message"";",
            new { id, processed, failed, total });
    }

    /// <summary>
    /// Generalises AddProgress to any integer counters named by the keys of deltas. Percent is
    /// still computed from the processed, failed and total keys only.
    /// </summary>
    public UserTask AddCounters(long id, IReadOnlyDictionary<string, int> deltas, int? total = null)
    {
        ArgumentNullException.ThrowIfNull(deltas);
        // The dictionary goes to the database as one JSON object, so a single parameter carries
        // any number of counters.
        var deltasJson = System.Text.Json.JsonSerializer.Serialize(deltas);
        using var connection = GetConnection();
        // Each key in deltas is added to its stored value, and a missing stored value counts as 0.
        // Keys not in deltas stay as they are. With an empty dictionary jsonb_object_agg yields
        // NULL, which COALESCE turns into {}, so only total and Percent can change.
        return connection.QueryFirstOrDefault<UserTask>(
            @"
WITH j AS (
	SELECT ""Id"", COALESCE(NULLIF(""Json"", ''), '{}')::jsonb AS d
	FROM public.""Tasks"" WHERE ""Id"" = :id FOR UPDATE
), n AS (
	SELECT j.""Id"",
		(CASE WHEN CAST(:total AS integer) IS NULL THEN j.d
			ELSE j.d || jsonb_build_object('total', CAST(:total AS integer)) END)
		|| COALESCE((
			SELECT jsonb_object_agg(e.key, COALESCE((j.d->>e.key)::int, 0) + e.value::int)
			FROM jsonb_each_text(CAST(:deltas AS jsonb)) e), '{}'::jsonb) AS d
	FROM j
)
UPDATE public.""Tasks"" t
SET ""Json"" = n.d::text,
	""Message"" = n.d::text,
	""Percent"" = CASE WHEN COALESCE((n.d->>'total')::int, 0) > 0
		THEN LEAST(99, round((((COALESCE((n.d->>'processed')::int, 0) + COALESCE((n.d->>'failed')::int, 0)) * 100.0) / (n.d->>'total')::int)))
		ELSE t.""Percent"" END
FROM n
WHERE t.""Id"" = n.""Id""
RETURNING t.""Id"", t.""ParentId"", t.""UserId"", t.""OwnerId"", t.""Status"", t.""Type"", t.""Json"", t.""DeviceUid"", t.""Retry"", t.""Percent"", t.""Message"";",
            new { id, total, deltas = deltasJson });
    }

    /// <summary>
    /// Merges a JSON patch into the task's Json and copies the result into Message.
    /// </summary>
    public void MergeJson(long id, string patchJson, bool onlyIfActive = false)
    {
        // A blank patch is rejected before any SQL runs.
        if (string.IsNullOrWhiteSpace(patchJson))
        {
            throw new ArgumentException("patchJson is empty", nameof(patchJson));
        }

        // The jsonb || operator merges only top-level keys: a key in the patch replaces the whole
        // stored value, nested objects included. Example: stored {"a":{"x":1}} patched with
        // {"a":{"y":2}} becomes {"a":{"y":2}}.
        var sql = @"
UPDATE public.""Tasks""
SET ""Json"" = (COALESCE(NULLIF(""Json"", ''), '{}')::jsonb || CAST(:patch AS jsonb))::text,
	""Message"" = (COALESCE(NULLIF(""Json"", ''), '{}')::jsonb || CAST(:patch AS jsonb))::text
WHERE ""Id"" = :id" + (onlyIfActive
                               ? " AND \"Status\" IN (:register, :start)"
                               : string.Empty) + ";";

        using var connection = GetConnection();
        connection.Execute(sql, new { id, patch = patchJson, register = (int)UserTaskStatus.Registered, start = (int)UserTaskStatus.Started });
    }

    /// <summary>
    /// Returns the newest LdapSync tasks whose Json customerId equals customerId. A limit of 0 or
    /// less means 20.
    /// </summary>
    public List<UserTask> GetLdapSyncByCustomer(int customerId, int limit)
    {
        using var connection = GetConnection();
        // Only Json starting with { is cast to jsonb. For other rows the CASE yields NULL, the
        // comparison is not true, and the row is skipped instead of making the cast fail. The id
        // is compared as text, so it is formatted with the invariant culture.
        return connection.Query<UserTask>(
            "SELECT \"Id\", \"ParentId\", \"UserId\", \"OwnerId\", \"Status\", \"Type\", \"Json\", \"DeviceUid\", \"Retry\", \"Percent\", \"Message\", \"Timestamp\" "
            + "FROM public.\"Tasks\" "
            + "WHERE \"Type\" = :Type "
            + "AND CASE WHEN \"Json\" LIKE '{%' THEN (\"Json\"::jsonb ->> 'customerId') END = :CustomerId "
            + "ORDER BY \"Id\" DESC "
            + "LIMIT :Limit;",
            new { Type = (int)UserTaskType.LdapSync, CustomerId = customerId.ToString(System.Globalization.CultureInfo.InvariantCulture), Limit = limit <= 0 ? 20 : limit },
            commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// Sets status and percent with no check on the current status, unlike
    /// SetMigrationStatusIfActive.
    /// </summary>
    public void SetStatus(long id, UserTaskStatus status, double percent)
    {
        using var connection = GetConnection();
        connection.Execute("UPDATE public.\"Tasks\" SET \"Status\" = :status, \"Percent\" = :percent WHERE \"Id\" = :id", new
        {
            id,
            status = (int)status,
            percent
        });
    }

    /// <summary>
    /// This overload and the ones below each build a list of WHERE conditions, which GetData joins
    /// with AND.
    /// </summary>
    public List<UserTask> Get(long userId, UserTaskStatus status, UserTaskType type)
    {
        var param = new
        {
            userId,
            status = (int)status,
            type = (int)type
        };
        var condition = new List<string>
        {
            "\"Status\"=:Status",
            "\"UserId\"=:userId",
            "\"Type\"=:type"
        };

        return GetData(condition, param);
    }

    public List<UserTask> Get(long userId, UserTaskStatus status)
    {
        var param = new
        {
            userId,
            status = (int)status
        };
        var condition = new List<string>
        {
            "\"Status\"=:Status",
            "\"UserId\"=:userId"
        };

        return GetData(condition, param);
    }

    /// <summary>
    /// Statuses 2 and 1 are written into the SQL text as literals. Only the user id is a parameter.
    /// </summary>
    public List<UserTask> GetActive(long userId)
    {
        var param = new { userId };
        var condition = new List<string>();
        List<int> statuses = [2, 1];
        condition.Add($"\"Status\" IN ({string.Join(",", statuses)})");
        condition.Add("\"UserId\"=:userId");

        return GetData(condition, param);
    }

    /// <summary>
    /// Conditions are added only for the filters given. Unused parameters in the object are simply
    /// not referenced by the SQL.
    /// </summary>
    public List<UserTask> GetAll(long userId, UserTaskType? type = null, long? parentId = null)
    {
        var param = new
        {
            userId,
            type = type.HasValue? (int?)type:null,
            parentId = parentId
        };
        var condition = new List<string>();
        condition.Add("\"UserId\"=:userId");
        if(type.HasValue)
            condition.Add("\"Type\"=:type");
        if(parentId.HasValue)
            condition.Add("\"ParentId\" =:parentId");
        return GetData(condition, param);
    }

    public ICollection<UserTask> GetTasksByParentId(long parentId)
    {
        var param = new
        {
            parentId,
        };
        var condition = new List<string>
        {
            "\"ParentId\" = :parentId"
        };

        return GetData(condition, param);
    }

    public ICollection<UserTask> GetTasksByType(UserTaskType taskType)
    {
        var param = new
        {
            taskType,
        };
        var condition = new List<string>
        {
            "\"Type\" = :taskType"
        };

        return GetData(condition, param);
    }

    /// <summary>
    /// Pages Done tasks of one type with UserId -1 that were created before createdBefore, in
    /// ascending Id after afterId.
    /// </summary>
    public List<UserTask> GetDoneUploadTasks(UserTaskType type, string machineKey, DateTime createdBefore, long afterId, int limit)
    {
        // A task matches when its Json is null, has no MachineKey, has an empty MachineKey, or has
        // a MachineKey equal to machineKey ignoring case. The comparison upper-cases the stored
        // Json as well.
        var sql = _select
            + "\nWHERE \"UserId\" = -1 AND \"Status\" = :status AND \"Type\" = :type\n"
            + "\tAND \"Timestamp\" < :createdBefore AND \"Id\" > :afterId\n"
            + "\tAND (\"Json\" IS NULL OR \"Json\" NOT LIKE '%\"MachineKey\":\"%' OR \"Json\" LIKE '%\"MachineKey\":\"\"%'\n"
            + "\t\tOR upper(\"Json\") LIKE '%\"MACHINEKEY\":\"' || :machineKey || '\"%')\n"
            + "ORDER BY \"Id\"\nLIMIT :limit";
        var param = new
        {
            status = (int)UserTaskStatus.Done,
            type = (int)type,
            createdBefore = DateTime.SpecifyKind(createdBefore, DateTimeKind.Unspecified),
            afterId,
            machineKey = (machineKey ?? string.Empty).ToUpperInvariant().Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal),
            limit
        };
        using var connection = GetConnection();
        return connection.Query<UserTask>(sql, param, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// A task is found only when the caller is both its UserId and its OwnerId. It returns null
    /// otherwise.
    /// </summary>
    public UserTask Get(long userId, long id)
    {
        var param = new
        {
            userId,
            id = (int)id
        };
        var condition = new List<string>
        {
            "\"UserId\"=:userId",
            "\"OwnerId\"=:userId",
            "\"Id\"=:id"
        };

        return GetData(condition, param).FirstOrDefault();
    }

    /// <summary>
    /// Finds tasks by device, narrowed by id and status when they are given.
    /// </summary>
    public List<UserTask> GetByDeviceUid(string deviceUid, long? id = null, UserTaskStatus? status = null)
    {
        var param = new
        {
            deviceUid,
            id = id != null ? (int?)id : null,
            status = status != null ? (int?)status : null
        };
        var condition = new List<string>
        {
            "\"DeviceUid\"=:deviceUid"
        };

        if (id.HasValue) { condition.Add("\"Id\"=:id"); }

        if (status.HasValue) { condition.Add("\"Status\"=:status"); }

        return GetData(condition, param);
    }

    /// <summary>
    /// Links a file to a task only while the task has no link yet. Later calls for the same TaskId
    /// insert nothing, even with a different file.
    /// </summary>
    public void AddLink(TaskLinked item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        using var connection = GetConnection();
        connection.ExecuteScalar<long>(
            "INSERT INTO public.\"TaskFiles\" (\"TaskId\",\"FileId\",\"UserId\") " +
            " SELECT :taskId,:fileId,:userId " +
            " WHERE (NOT EXISTS(SELECT \"TaskId\" FROM public.\"TaskFiles\" AS dd" +
            "                     where dd.\"TaskId\"=:taskId)); ", new
            {
                taskId = item.TaskId,
                fileId = item.FileId,
                userId = item.UserId
            }, commandType: CommandType.Text);
    }

    /// <summary>
    /// DynamicParameters names carry a leading colon here, matching the :name placeholders used
    /// throughout.
    /// </summary>
    public List<TaskLinked> GetLinks(long id, long userId)
    {
        using var connection = GetConnection();
        var param = new DynamicParameters();
        param.Add(":userId", userId);
        param.Add(":id", id);
        return connection.Query<TaskLinked>(
            "SELECT \"FileId\",\"UserId\",\"TaskId\" " +
            " FROM public.\"TaskFiles\" AS entity " +
            " WHERE entity.\"TaskId\"=:id AND entity.\"UserId\"=:userId",
            param, commandType: CommandType.Text)
            .ToList();
    }

    public UserTask Get(long id)
    {
        var param = new
        {
            id = (int)id
        };
        var condition = new List<string>
        {
            "\"Id\"=:id"
        };

        return GetData(condition, param).FirstOrDefault();
    }

    /// <summary>
    /// Joins tasks to their file links and returns the first task in status 1 or 2 of the given
    /// type linked to the file, or null.
    /// </summary>
    public UserTask GetActiveTaskByFile(long fileId, UserTaskType type)
    {
        var param = new
        {
            fileId,
            type = (int)type
        };
        var condition = new List<string>();
        List<int> statuses = [2, 1];
        condition.Add($"t.\"Status\" IN ({string.Join(",", statuses)})");
        condition.Add("tf.\"FileId\"=:fileId");
        condition.Add("t.\"Type\"=:type");
        // select * brings back columns from both tables, and Dapper maps them onto UserTask by
        // name.
        var sql = @"select * from public.""Tasks"" t join public.""TaskFiles"" tf on tf.""TaskId"" = t.""Id"" " + SqlHelper.GetWhere(condition, " AND ") + " limit 1;";

        using var connection = GetConnection();
        return connection.Query<UserTask>(
                sql,
                param,
                commandType: CommandType.Text)
            .FirstOrDefault();
    }

    /// <summary>
    /// Same join without the status condition, so a task in any status can be returned. With
    /// several matches, LIMIT 1 without ORDER BY leaves the choice to the database.
    /// </summary>
    public UserTask GetTaskByFileId(long fileId, UserTaskType type)
    {
        var param = new
        {
            fileId,
            type = (int)type
        };
        var condition = new List<string>
        {
            "tf.\"FileId\"=:fileId",
            "t.\"Type\"=:type"
        };
        var sql = @"select * from public.""Tasks"" t join public.""TaskFiles"" tf on tf.""TaskId"" = t.""Id"" " + SqlHelper.GetWhere(condition, " AND ") + " limit 1;";

        using var connection = GetConnection();
        return connection.Query<UserTask>(
                sql,
                param,
                commandType: CommandType.Text)
            .FirstOrDefault();
    }

    // Последние задачи типа для владельца, новые первыми.
    public List<UserTask> GetRecent(long userId, UserTaskType type, int limit)
    {
        // A limit of 0 or less means 20.
        using var connection = GetConnection();
        return connection.Query<UserTask>(
            "SELECT \"Id\", \"ParentId\", \"UserId\", \"OwnerId\", \"Status\", \"Type\", \"Json\", \"DeviceUid\", \"Retry\", \"Percent\", \"Message\", \"Timestamp\" "
            + "FROM public.\"Tasks\" "
            + "WHERE \"OwnerId\" = :UserId AND \"UserId\" = :UserId AND \"Type\" = :Type "
            + "ORDER BY \"Id\" DESC "
            + "LIMIT :Limit;",
            new { UserId = userId, Type = (int)type, Limit = limit <= 0 ? 20 : limit },
            commandType: CommandType.Text).ToList();
    }

    // Только свои завершённые задачи (Done / DoneWithWarnings / Error / Canceled):
    // работающие и ждущие не трогаем. Возвращает число удалённых.
    public int DeleteFinished(long userId, UserTaskType type, System.Collections.Generic.IReadOnlyCollection<long> ids)
    {
        // A null or empty id list deletes nothing and opens no connection.
        if (ids == null || ids.Count == 0)
        {
            return 0;
        }

        using var connection = GetConnection();
        // Rows that do not belong to the user, have another type or are not finished are skipped
        // silently. That is why the return value can be smaller than the number of ids passed.
        return connection.Execute(
            "DELETE FROM public.\"Tasks\" WHERE \"Id\" = ANY(:Ids) AND \"OwnerId\" = :UserId AND \"UserId\" = :UserId AND \"Type\" = :Type "
            + "AND \"Status\" IN (:Done, :DoneWithErrors, :Error, :Canceled);",
            new
            {
                Ids = ids.ToArray(),
                UserId = userId,
                Type = (int)type,
                Done = (int)UserTaskStatus.Done,
                DoneWithErrors = (int)UserTaskStatus.DoneWithWarnings,
                Error = (int)UserTaskStatus.Error,
                Canceled = (int)UserTaskStatus.Canceled
            },
            commandType: CommandType.Text);
    }

    /// <summary>
    /// Shared reader for the simple lookups: it appends a WHERE clause built by SqlHelper from the
    /// conditions to the common column list and maps every row.
    /// </summary>
    private List<UserTask> GetData(List<string> condition, object o)
    {
        var sql = _select + " " + SqlHelper.GetWhere(condition, " AND ");
        using var connection = GetConnection();
        return connection.Query<UserTask>(
                sql,
                o, commandType: CommandType.Text)
            .ToList();
    }

    /// <summary>
    /// The column list leaves out Timestamp, so tasks read through GetData have no Timestamp value.
    /// </summary>
    private readonly string _select = "SELECT \"Id\", \"ParentId\"  ,\"UserId\"  ,\"OwnerId\" ,\"Status\"  ,\"Type\",\"Json\",\"DeviceUid\",\"Retry\",\"Percent\",\"Message\" FROM public.\"Tasks\"";
}

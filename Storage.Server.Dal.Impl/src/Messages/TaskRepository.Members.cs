/*
 * Adds T-SQL queries on Tasks for quota migration trees, child registration, file leases, and
 * counters kept in the Json column. A type 21 root has type 22 children, each with type 15 file
 * children that carry a DeviceUid, linked through ParentId. A worker claims a file with a lease
 * token, renews it and finishes it with the same token; a token that no longer matches changes no
 * row. Read-modify-write of Json runs in a transaction holding UPDLOCK on the row, and XACT_ABORT
 * rolls back a whole batch on any error.
 */
using Dapper;
using Storage.Server.Contracts.UserTasks;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Messages
{
	/// <summary>
	/// The members of <see cref="ITaskRepository"/> that TaskRepository.cs lacks, in T-SQL, from the
	/// PostgreSQL TaskRepository (005). Json is read with JSON_VALUE/OPENJSON and written with
	/// JSON_MODIFY.
	/// </summary>
	public sealed partial class TaskRepository
	{
		private const string SelectFull = "SELECT [Id], [ParentId], [UserId], [OwnerId], [Status], [Type], [Json], [DeviceUid], [Retry], [Percent], [Message] FROM [dbo].[Tasks]";

		/// <summary>
		/// Returns the changed row in the same columns as SelectFull, so AddProgress and
		/// AddCounters hand back the task after the change without a second read.
		/// </summary>
		private const string OutputFull = "OUTPUT INSERTED.[Id], INSERTED.[ParentId], INSERTED.[UserId], INSERTED.[OwnerId], INSERTED.[Status], INSERTED.[Type], INSERTED.[Json], INSERTED.[DeviceUid], INSERTED.[Retry], INSERTED.[Percent], INSERTED.[Message]";

		/// <summary>
		/// Top-level merge of the JSON object @patch into @d (keys of the patch replace those of @d,
		/// nested objects whole), as jsonb || does.
		/// </summary>
		private const string MergeJsonSql = @"
SELECT @d = '{' + COALESCE(STRING_AGG(CAST('""' + STRING_ESCAPE(x.[key], 'json') + '"":' + x.[value] AS nvarchar(max)), ','), '') + '}'
FROM (SELECT o.[key], CASE o.[type] WHEN 0 THEN 'null' WHEN 1 THEN '""' + STRING_ESCAPE(o.[value], 'json') + '""' ELSE o.[value] END AS [value]
	FROM OPENJSON(@d) o WHERE NOT EXISTS (SELECT 1 FROM OPENJSON(@patch) p WHERE p.[key] = o.[key])
	UNION ALL
	SELECT p.[key], CASE p.[type] WHEN 0 THEN 'null' WHEN 1 THEN '""' + STRING_ESCAPE(p.[value], 'json') + '""' ELSE p.[value] END
	FROM OPENJSON(@patch) p) x;";

		/// <summary>
		/// Percent from the counters of @d: capped at 99, kept when there is no total.
		/// </summary>
		private const string PercentSql = @"CASE WHEN COALESCE(CAST(JSON_VALUE(@d, '$.total') AS int), 0) > 0
		THEN (SELECT MIN(v) FROM (VALUES (99.0), (ROUND(((COALESCE(CAST(JSON_VALUE(@d, '$.processed') AS int), 0) + COALESCE(CAST(JSON_VALUE(@d, '$.failed') AS int), 0)) * 100.0) / CAST(JSON_VALUE(@d, '$.total') AS int), 0))) AS p(v))
		ELSE [Percent] END";

		/// <summary>
		/// Cancels only ClearDiskQuota tasks still Registered or Started whose Json QuotaId equals
		/// quotaId. JSON_VALUE gives text, so it is cast to bigint before the comparison.
		/// </summary>
		public void CancelQuotaMigrations(long quotaId)
		{
			using var connection = GetConnection();
			connection.Execute(
				"UPDATE [dbo].[Tasks] SET [Status] = @canceled\n" +
				"WHERE [Type] = @type AND [Status] IN (@registered, @started)\n" +
				"AND CAST(JSON_VALUE([Json], '$.QuotaId') AS bigint) = @quotaId",
				new { quotaId, type = (int)UserTaskType.ClearDiskQuota,
					canceled = (int)UserTaskStatus.Canceled,
					registered = (int)UserTaskStatus.Registered,
					started = (int)UserTaskStatus.Started });
		}

		/// <summary>
		/// One statement cancels, among rows in status 1 or 2, the user's type 22 rows by UserId
		/// and the type 21 rows whose Json SingleUserId is this user.
		/// </summary>
		public void CancelUserQuotaMigrations(long userId)
		{
			using var connection = GetConnection();
			connection.Execute(
				"UPDATE [dbo].[Tasks] SET [Status] = @canceled\n" +
				"WHERE [Status] IN (1, 2) AND (\n" +
				"    ([Type] = 22 AND [UserId] = @userId)\n" +
				"    OR ([Type] = 21 AND CAST(JSON_VALUE([Json], '$.SingleUserId') AS bigint) = @userId))",
				new { userId, canceled = (int)UserTaskStatus.Canceled });
		}

		public void CancelUserQuotaMigrationsBatch(IReadOnlyCollection<long> userIds)
		{
			// An empty collection returns before any query; Dapper expands each IN @userIds into
			// one parameter per id.
			if (userIds.Count == 0)
			{
				return;
			}

			using var connection = GetConnection();
			connection.Execute(
				"UPDATE [dbo].[Tasks] SET [Status] = @canceled\n" +
				"WHERE [Status] IN (1, 2) AND (\n" +
				" ([Type] = 22 AND [UserId] IN @userIds) OR\n" +
				" ([Type] = 21 AND CAST(JSON_VALUE([Json], '$.SingleUserId') AS bigint) IN @userIds))",
				new { userIds = userIds.ToArray(), canceled = (int)UserTaskStatus.Canceled });
		}

		/// <summary>
		/// Each UPDATE finds its rows through the ids the previous one wrote to a table variable,
		/// so only descendants of a root cancelled here are touched. A root of another type, or not
		/// in status 1 or 2, leaves the whole tree unchanged.
		/// </summary>
		public void CancelMigrationProcess(long taskId)
		{
			using var connection = GetConnection();
			// The root, its type 22 children, then their type 15 children still in status 1, in one
			// transaction.
			connection.Execute(
				"SET XACT_ABORT ON; BEGIN TRAN;\n" +
				"DECLARE @root TABLE ([Id] bigint); DECLARE @users TABLE ([Id] bigint);\n" +
				"UPDATE [dbo].[Tasks] SET [Status] = @canceled OUTPUT INSERTED.[Id] INTO @root\n" +
				"WHERE [Id] = @taskId AND [Type] = @type AND [Status] IN (1, 2);\n" +
				"UPDATE [dbo].[Tasks] SET [Status] = @canceled OUTPUT INSERTED.[Id] INTO @users\n" +
				"WHERE [ParentId] IN (SELECT [Id] FROM @root) AND [Type] = 22 AND [Status] IN (1, 2);\n" +
				"UPDATE [dbo].[Tasks] SET [Status] = @canceled\n" +
				"WHERE [ParentId] IN (SELECT [Id] FROM @users) AND [Type] = 15 AND [Status] = 1;\n" +
				"COMMIT;",
				new { taskId, canceled = (int)UserTaskStatus.Canceled,
					type = (int)UserTaskType.ClearDiskQuota });
		}

		public UserTask RegisterMigrationChild(UserTask task, out bool created)
		{
			ArgumentNullException.ThrowIfNull(task, nameof(task));
			using var connection = GetConnection();
			// The child already registered under the parent (type 22 by UserId, others by DeviceUid)
			// stands for ON CONFLICT: nothing is inserted and its Id is looked up.
			const string existing = "WHERE [ParentId] = @ParentId AND [Type] = @Type\n" +
			                        "AND ((@Type = 22 AND [UserId] = @UserId) OR (@Type <> 22 AND [DeviceUid] = @DeviceUid))";
			// An OwnerId of 0 is replaced with UserId.
			var param = new
			{
				task.ParentId,
				task.UserId,
				OwnerId = task.OwnerId == 0 ? task.UserId : task.OwnerId,
				Status = (int)task.Status,
				Type = (int)task.Type,
				task.Json,
				task.DeviceUid
			};
			// The insert runs only when no matching child exists, and UPDLOCK with HOLDLOCK keeps
			// the checked key locked, so two callers with the same key do not both insert. OUTPUT
			// gives the new Id, and when no row is inserted QueryFirstOrDefault returns 0.
			var id = connection.QueryFirstOrDefault<long>(
				"INSERT INTO [dbo].[Tasks]\n([ParentId], [UserId], [OwnerId], [Status], [Type], [Json], [DeviceUid]) OUTPUT INSERTED.[Id]\n" +
				"SELECT @ParentId, @UserId, @OwnerId, @Status, @Type, @Json, @DeviceUid\n" +
				"WHERE NOT EXISTS (SELECT 1 FROM [dbo].[Tasks] WITH (UPDLOCK, HOLDLOCK) " + existing + ")", param);
			// created is true only if this call inserted the row.
			created = id > 0;
			if (!created)
			{
				// The existing child is found with the same match: a type 22 child for UserId 7
				// under parent 100 returns that row's Id.
				id = connection.QueryFirstOrDefault<long>("SELECT TOP 1 [Id] FROM [dbo].[Tasks] " + existing, param);
			}

			// Only Id is written back; the other fields of task keep the caller's values even when
			// an existing row was found. An Id of 0 after both queries throws.
			task.Id = id;
			return id == 0 ? throw new InvalidOperationException("Не удалось зарегистрировать дочернюю задачу переноса") : task;
		}

		public IReadOnlyList<UserTask> RegisterMigrationChildren(IReadOnlyList<UserTask> tasks)
		{
			// Null or empty gives an empty list without a query.
			if (tasks == null || tasks.Count == 0)
			{
				return [];
			}

			var first = tasks[0];
			// The statement takes ParentId and Type from the first task and writes status 1 for
			// every row, so a page that mixes parents, types or statuses is refused.
			if (tasks.Any(x => x.ParentId != first.ParentId || x.Type != first.Type || x.Status != UserTaskStatus.Registered))
			{
				throw new ArgumentException("Страница дочерних заданий должна иметь одного родителя и тип", nameof(tasks));
			}

			// Rows travel as one JSON array read by OPENJSON, and each row's UserId also fills
			// OwnerId. Only rows inserted by this call are returned, so the result can be shorter
			// than tasks.
			using var connection = GetConnection();
			// Children already registered under the parent are skipped; a type 15 row gets its own
			// Id as TaskId inside its Json once inserted.
			return connection.Query<UserTask>(
				"SET XACT_ABORT ON; BEGIN TRAN;\n" +
				"DECLARE @inserted TABLE ([Id] bigint);\n" +
				"INSERT INTO [dbo].[Tasks] ([ParentId], [UserId], [OwnerId], [Status], [Type], [Json], [DeviceUid])\n" +
				"OUTPUT INSERTED.[Id] INTO @inserted\n" +
				"SELECT @parentId, v.[UserId], v.[UserId], 1, @type, v.[Json], v.[DeviceUid]\n" +
				"FROM OPENJSON(@rows) WITH ([UserId] bigint, [Json] nvarchar(max), [DeviceUid] nvarchar(450)) v\n" +
				"WHERE NOT EXISTS (SELECT 1 FROM [dbo].[Tasks] t WITH (UPDLOCK, HOLDLOCK) WHERE t.[ParentId] = @parentId AND t.[Type] = @type\n" +
				"    AND ((@type = 22 AND t.[UserId] = v.[UserId]) OR (@type <> 22 AND t.[DeviceUid] = v.[DeviceUid])));\n" +
				"UPDATE t SET [Json] = JSON_MODIFY(t.[Json], '$.TaskId', t.[Id])\n" +
				"FROM [dbo].[Tasks] t JOIN @inserted i ON i.[Id] = t.[Id] WHERE @type = 15;\n" +
				"SELECT t.[Id], t.[ParentId], t.[UserId], t.[OwnerId], t.[Status], t.[Type], t.[Json], t.[DeviceUid]\n" +
				"FROM [dbo].[Tasks] t JOIN @inserted i ON i.[Id] = t.[Id];\n" +
				"COMMIT;",
				new
				{
					parentId = first.ParentId,
					type = (int)first.Type,
					rows = System.Text.Json.JsonSerializer.Serialize(tasks.Select(x => new { x.UserId, x.Json, x.DeviceUid }))
				}).ToList();
		}

		/// <summary>
		/// Check and claim are one UPDATE: a claimed row gets status 2, a fresh StartedAtUtc (style
		/// 126 text) and the caller's LeaseToken, so right after a claim it no longer matches.
		/// Taking over a stale status 2 row replaces the old token, after which the former holder's
		/// renew and finish return false. For example, a StartedAtUtc 40 minutes ago qualifies and
		/// one 20 minutes ago does not. Returns true only when exactly one row changed.
		/// </summary>
		public bool TryClaimMigrationFile(long taskId, string leaseToken)
		{
			using var connection = GetConnection();
			// Claimable: status 1, status -1 with fewer than 3 retries, or status 2 whose StartedAtUtc
			// (else Timestamp) is over 30 minutes old; parent and grandparent still in status 1 or 2.
			return connection.Execute(
				"UPDATE f\n" +
				"SET [Status] = 2,\n" +
				"    [Json] = JSON_MODIFY(JSON_MODIFY(f.[Json], '$.StartedAtUtc', CONVERT(nvarchar(33), SYSUTCDATETIME(), 126)), '$.LeaseToken', @leaseToken)\n" +
				"FROM [dbo].[Tasks] f\n" +
				"WHERE f.[Id] = @taskId AND f.[Type] = 15 AND f.[DeviceUid] IS NOT NULL\n" +
				"AND (f.[Status] = 1 OR (f.[Status] = -1 AND f.[Retry] < 3)\n" +
				"    OR (f.[Status] = 2 AND COALESCE(CAST(JSON_VALUE(f.[Json], '$.StartedAtUtc') AS datetime2),\n" +
				"        f.[Timestamp]) < DATEADD(minute, -30, SYSUTCDATETIME())))\n" +
				"AND EXISTS (SELECT 1 FROM [dbo].[Tasks] u JOIN [dbo].[Tasks] p\n" +
				"    ON p.[Id] = u.[ParentId]\n" +
				"    WHERE u.[Id] = f.[ParentId]\n" +
				"      AND u.[Status] IN (1, 2) AND p.[Status] IN (1, 2))",
				new { taskId, leaseToken }) == 1;
		}

		/// <summary>
		/// Moves StartedAtUtc to now, which keeps the 30 minute takeover window away. It succeeds
		/// only while the row is in status 2 and still holds this token.
		/// </summary>
		public bool RenewMigrationFileLease(long taskId, string leaseToken)
		{
			using var connection = GetConnection();
			return connection.Execute(
				"UPDATE [dbo].[Tasks]\n" +
				"SET [Json] = JSON_MODIFY([Json], '$.StartedAtUtc', CONVERT(nvarchar(33), SYSUTCDATETIME(), 126))\n" +
				"WHERE [Id] = @taskId AND [Status] = 2\n" +
				"AND JSON_VALUE([Json], '$.LeaseToken') = @leaseToken",
				new { taskId, leaseToken }) == 1;
		}

		/// <summary>
		/// Status and message are written as given. Each finish at -1 raises Retry, and the claim
		/// rules take -1 rows only while Retry is under 3.
		/// </summary>
		public bool FinishMigrationFile(long taskId, string leaseToken, UserTaskStatus status, string message)
		{
			using var connection = GetConnection();
			// A status of -1 adds one to Retry; a stale token changes no row.
			return connection.Execute(
				"UPDATE [dbo].[Tasks]\n" +
				"SET [Status] = @status, [Retry] = [Retry] + CASE WHEN @status = -1 THEN 1 ELSE 0 END,\n" +
				"    [Message] = @message\n" +
				"WHERE [Id] = @taskId AND [Status] = 2\n" +
				"AND JSON_VALUE([Json], '$.LeaseToken') = @leaseToken",
				new { taskId, leaseToken, status = (int)status, message }) == 1;
		}

		/// <summary>
		/// Example: a stored Cursor of 50 stays 50 with cursor 40 and becomes 60 with cursor 60.
		/// Rows outside status 1 or 2 keep their Json.
		/// </summary>
		public void AdvanceMigrationCursor(long taskId, long cursor)
		{
			using var connection = GetConnection();
			// The cursor never moves backwards; a missing Cursor counts as 0.
			connection.Execute(
				"UPDATE [dbo].[Tasks]\n" +
				"SET [Json] = JSON_MODIFY([Json], '$.Cursor', (SELECT MAX(v) FROM (VALUES (COALESCE(CAST(JSON_VALUE([Json], '$.Cursor') AS bigint), 0)), (@cursor)) AS c(v)))\n" +
				"WHERE [Id] = @taskId AND [Status] IN (1, 2)",
				new { taskId, cursor });
		}

		/// <summary>
		/// Keyset paging: pass the last Id returned as afterId for the next page. limit is clamped
		/// to 1..500, so 0 asks for 1 row and 1000 for 500. Type 21 and 22 rows are listed while in
		/// status 1 or 2.
		/// </summary>
		public IReadOnlyList<UserTask> GetPendingMigrationTasks(long afterId, int limit)
		{
			using var connection = GetConnection();
			// The same claimable rule as TryClaimMigrationFile; rows newer than 1 minute are skipped.
			return connection.Query<UserTask>(
				"SELECT TOP (@limit) t.[Id], t.[ParentId], t.[UserId], t.[OwnerId], t.[Type], t.[Status], t.[Json], t.[DeviceUid]\n" +
				"FROM [dbo].[Tasks] t WHERE t.[Id] > @afterId\n" +
				"AND ((t.[Type] IN (21, 22) AND t.[Status] IN (1, 2))\n" +
				"    OR (t.[Type] = 15 AND t.[DeviceUid] IS NOT NULL AND\n" +
				"        (t.[Status] = 1 OR (t.[Status] = -1 AND t.[Retry] < 3)\n" +
				"         OR (t.[Status] = 2 AND COALESCE(CAST(JSON_VALUE(t.[Json], '$.StartedAtUtc') AS datetime2),\n" +
				"             t.[Timestamp]) < DATEADD(minute, -30, SYSUTCDATETIME())))\n" +
				"        AND EXISTS (SELECT 1 FROM [dbo].[Tasks] u\n" +
				"            JOIN [dbo].[Tasks] p ON p.[Id] = u.[ParentId]\n" +
				"            WHERE u.[Id] = t.[ParentId] AND u.[Status] IN (1, 2)\n" +
				"              AND p.[Status] IN (1, 2))))\n" +
				"AND t.[Timestamp] < DATEADD(minute, -1, SYSUTCDATETIME())\n" +
				"ORDER BY t.[Id]", new { afterId, limit = Math.Clamp(limit, 1, 500) }).ToList();
		}

		/// <summary>
		/// Counts every direct child of parentId. Active takes status 1 or 2, plus type 15 rows at
		/// -1 with Retry under 3; Errors takes every -1 row, so such a file is counted in both.
		/// TotalBytes sums the Json Size of type 15 children, with a missing Size as 0, and
		/// DoneBytes sums only those in status 3. An aggregate with no GROUP BY always returns one
		/// row, as QuerySingle needs.
		/// </summary>
		public MigrationChildSummary GetMigrationChildSummary(long parentId)
		{
			using var connection = GetConnection();
			// A type 22 row in status 4 counts as an error only if none of its files failed.
			return connection.QuerySingle<MigrationChildSummary>(
				"SELECT COUNT(*) AS [Total],\n" +
				"COUNT(CASE WHEN t.[Status] IN (1, 2) OR (t.[Type] = 15 AND t.[Status] = -1 AND t.[Retry] < 3) THEN 1 END) AS [Active],\n" +
				"COUNT(CASE WHEN t.[Status] = -1 OR (t.[Status] = 4 AND\n" +
				"    (t.[Type] <> 22 OR NOT EXISTS (SELECT 1 FROM [dbo].[Tasks] f\n" +
				"     WHERE f.[ParentId] = t.[Id] AND f.[Type] = 15 AND f.[Status] IN (-1, 4)))) THEN 1 END) AS [Errors],\n" +
				"COALESCE(SUM(CASE WHEN t.[Type] = 15 THEN COALESCE(CAST(JSON_VALUE(t.[Json], '$.Size') AS bigint), 0) ELSE 0 END), 0) AS [TotalBytes],\n" +
				"COALESCE(SUM(CASE WHEN t.[Type] = 15 AND t.[Status] = 3 THEN COALESCE(CAST(JSON_VALUE(t.[Json], '$.Size') AS bigint), 0) ELSE 0 END), 0) AS [DoneBytes]\n" +
				"FROM [dbo].[Tasks] t WHERE t.[ParentId] = @parentId", new { parentId });
		}

		/// <summary>
		/// Only a row still in status 1 or 2 changes, so a finished or canceled task keeps its
		/// status and percent.
		/// </summary>
		public void SetMigrationStatusIfActive(long taskId, UserTaskStatus status, double percent)
		{
			using var connection = GetConnection();
			connection.Execute("UPDATE [dbo].[Tasks] SET [Status] = @status, [Percent] = @percent\n" +
				"WHERE [Id] = @taskId AND [Status] IN (1, 2)", new { taskId, status = (int)status, percent });
		}

		/// <summary>
		/// A beforeId of 0 or less starts from the newest root by using long.MaxValue, and limit is
		/// clamped to 1..100. The page is cut before the applies, so aggregates run only for the
		/// returned roots. The f apply covers the files of all type 22 children of a root: one user
		/// at -1 and two files at 4 give MigrationErrors 3.
		/// </summary>
		public IReadOnlyList<UserTask> GetQuotaMigrationProcesses(int customerId, long beforeId, int limit)
		{
			using var connection = GetConnection();
			// Pages backwards by Id; errors of type 22 user rows are added to those of their files.
			return connection.Query<UserTask>(
				"WITH page AS (\n" +
				"    SELECT TOP (@limit) [Id], [Status], [Type], [Json], [Percent], [Timestamp]\n" +
				"    FROM [dbo].[Tasks] WHERE [Type] = 21 AND [Id] < @beforeId\n" +
				"    AND CAST(JSON_VALUE([Json], '$.CustomerId') AS int) = @customerId\n" +
				"    ORDER BY [Id] DESC\n" +
				")\n" +
				"SELECT p.*, COALESCE(u.cnt, 0) AS [MigrationUsers],\n" +
				"       COALESCE(u.active, 0) AS [MigrationActive],\n" +
				"       COALESCE(u.errors, 0) + COALESCE(f.errors, 0) AS [MigrationErrors],\n" +
				"       COALESCE(f.cnt, 0) AS [MigrationFiles],\n" +
				"       COALESCE(f.bytes, 0) AS [MigrationTotalBytes],\n" +
				"       COALESCE(f.done_bytes, 0) AS [MigrationDoneBytes]\n" +
				"FROM page p\n" +
				"OUTER APPLY (\n" +
				"    SELECT COUNT(*) cnt,\n" +
				"           COUNT(CASE WHEN u.[Status] IN (1, 2) THEN 1 END) active,\n" +
				"           COUNT(CASE WHEN u.[Status] = -1 OR (u.[Status] = 4 AND\n" +
				"              NOT EXISTS (SELECT 1 FROM [dbo].[Tasks] f WHERE f.[ParentId] = u.[Id]\n" +
				"                AND f.[Type] = 15 AND f.[Status] IN (-1, 4))) THEN 1 END) errors\n" +
				"    FROM [dbo].[Tasks] u WHERE u.[ParentId] = p.[Id] AND u.[Type] = 22\n" +
				") u\n" +
				"OUTER APPLY (\n" +
				"    SELECT COUNT(*) cnt,\n" +
				"           COUNT(CASE WHEN f.[Status] IN (-1, 4) THEN 1 END) errors,\n" +
				"           COALESCE(SUM(COALESCE(CAST(JSON_VALUE(f.[Json], '$.Size') AS bigint), 0)), 0) bytes,\n" +
				"           COALESCE(SUM(CASE WHEN f.[Status] = 3 THEN COALESCE(CAST(JSON_VALUE(f.[Json], '$.Size') AS bigint), 0) ELSE 0 END), 0) done_bytes\n" +
				"    FROM [dbo].[Tasks] x JOIN [dbo].[Tasks] f ON f.[ParentId] = x.[Id] AND f.[Type] = 15\n" +
				"    WHERE x.[ParentId] = p.[Id] AND x.[Type] = 22\n" +
				") f\nORDER BY p.[Id] DESC",
				new
				{
					customerId,
					beforeId = beforeId <= 0 ? long.MaxValue : beforeId,
					limit = Math.Clamp(limit, 1, 100)
				}).ToList();
		}

		/// <summary>
		/// Pages forward by Id, with limit clamped to 1..100; errorsOnly false shows every child.
		/// Children other than type 22 find no files in the apply, so their Migration columns are
		/// 0.
		/// </summary>
		public IReadOnlyList<UserTask> GetMigrationChildren(long parentId, long afterId, int limit, bool errorsOnly)
		{
			using var connection = GetConnection();
			// With errorsOnly a type 22 row is also shown if any of its files failed; file aggregates
			// are filled only for type 22 rows.
			return connection.Query<UserTask>(
				"WITH page AS (\n" +
				"    SELECT TOP (@limit) t.[Id], t.[ParentId], t.[UserId], t.[Status], t.[Type], t.[Json], t.[Percent], t.[Message], t.[Timestamp]\n" +
				"    FROM [dbo].[Tasks] t WHERE t.[ParentId] = @parentId AND t.[Id] > @afterId\n" +
				"    AND (@errorsOnly = 0 OR t.[Status] IN (-1, 4) OR\n" +
				"         (t.[Type] = 22 AND EXISTS (SELECT 1 FROM [dbo].[Tasks] f\n" +
				"          WHERE f.[ParentId] = t.[Id] AND f.[Type] = 15 AND f.[Status] IN (-1, 4))))\n" +
				"    ORDER BY t.[Id]\n" +
				")\n" +
				"SELECT p.*, COALESCE(s.cnt, 0) AS [MigrationFiles],\n" +
				"       COALESCE(s.active, 0) AS [MigrationActive],\n" +
				"       COALESCE(s.errors, 0) AS [MigrationErrors],\n" +
				"       COALESCE(s.bytes, 0) AS [MigrationTotalBytes],\n" +
				"       COALESCE(s.done_bytes, 0) AS [MigrationDoneBytes]\n" +
				"FROM page p OUTER APPLY (\n" +
				"    SELECT COUNT(*) cnt,\n" +
				"           COUNT(CASE WHEN f.[Status] IN (1, 2) OR (f.[Status] = -1 AND f.[Retry] < 3) THEN 1 END) active,\n" +
				"           COUNT(CASE WHEN f.[Status] IN (-1, 4) THEN 1 END) errors,\n" +
				"           COALESCE(SUM(COALESCE(CAST(JSON_VALUE(f.[Json], '$.Size') AS bigint), 0)), 0) bytes,\n" +
				"           COALESCE(SUM(CASE WHEN f.[Status] = 3 THEN COALESCE(CAST(JSON_VALUE(f.[Json], '$.Size') AS bigint), 0) ELSE 0 END), 0) done_bytes\n" +
				"    FROM [dbo].[Tasks] f WHERE p.[Type] = 22 AND f.[ParentId] = p.[Id] AND f.[Type] = 15\n" +
				") s ORDER BY p.[Id]",
				new { parentId, afterId, errorsOnly, limit = Math.Clamp(limit, 1, 100) }).ToList();
		}

		/// <summary>
		/// Covers the files two levels below the process: type 15 rows whose parent is a type 22
		/// child of processId. Without GROUP BY there is always one row, with zeros when no file
		/// exists.
		/// </summary>
		public MigrationChildSummary GetMigrationProcessFileSummary(long processId)
		{
			using var connection = GetConnection();
			return connection.QuerySingle<MigrationChildSummary>(
				"SELECT COUNT(*) AS [Total],\n" +
				"COUNT(CASE WHEN f.[Status] IN (1, 2) OR (f.[Status] = -1 AND f.[Retry] < 3) THEN 1 END) AS [Active],\n" +
				"COUNT(CASE WHEN f.[Status] IN (-1, 4) THEN 1 END) AS [Errors],\n" +
				"COALESCE(SUM(COALESCE(CAST(JSON_VALUE(f.[Json], '$.Size') AS bigint), 0)), 0) AS [TotalBytes],\n" +
				"COALESCE(SUM(CASE WHEN f.[Status] = 3 THEN COALESCE(CAST(JSON_VALUE(f.[Json], '$.Size') AS bigint), 0) ELSE 0 END), 0) AS [DoneBytes]\n" +
				"FROM [dbo].[Tasks] u JOIN [dbo].[Tasks] f ON f.[ParentId] = u.[Id]\n" +
				"WHERE u.[ParentId] = @processId AND u.[Type] = 22 AND f.[Type] = 15", new { processId });
		}

		public UserTask AddProgress(long id, int processed, int failed, int? total = null)
		{
			using var connection = GetConnection();
			// UPDLOCK holds the row, so concurrent increments do not lose counts.
			return connection.QueryFirstOrDefault<UserTask>(
				@"SET XACT_ABORT ON; BEGIN TRAN;
DECLARE @d nvarchar(max) = (SELECT COALESCE(NULLIF([Json], ''), '{}') FROM [dbo].[Tasks] WITH (UPDLOCK, ROWLOCK) WHERE [Id] = @id);
IF @total IS NOT NULL SET @d = JSON_MODIFY(@d, '$.total', @total);
SET @d = JSON_MODIFY(JSON_MODIFY(@d,
	'$.processed', COALESCE(CAST(JSON_VALUE(@d, '$.processed') AS int), 0) + @processed),
	'$.failed', COALESCE(CAST(JSON_VALUE(@d, '$.failed') AS int), 0) + @failed);
UPDATE [dbo].[Tasks] SET [Json] = @d, [Message] = @d, [Percent] = " + PercentSql + @"
" + OutputFull + @"
WHERE [Id] = @id;
COMMIT;",
				new { id, processed, failed, total });
		}

		public UserTask AddCounters(long id, IReadOnlyDictionary<string, int> deltas, int? total = null)
		{
			ArgumentNullException.ThrowIfNull(deltas);
			var deltasJson = System.Text.Json.JsonSerializer.Serialize(deltas);
			using var connection = GetConnection();
			// Each key in deltas is added to its current integer value (a missing key starts at 0);
			// other keys are kept.
			return connection.QueryFirstOrDefault<UserTask>(
				@"SET XACT_ABORT ON; BEGIN TRAN;
DECLARE @d nvarchar(max) = (SELECT COALESCE(NULLIF([Json], ''), '{}') FROM [dbo].[Tasks] WITH (UPDLOCK, ROWLOCK) WHERE [Id] = @id);
DECLARE @patch nvarchar(max);
IF @total IS NOT NULL SET @d = JSON_MODIFY(@d, '$.total', @total);
SELECT @patch = '{' + STRING_AGG(CAST('""' + STRING_ESCAPE(e.[key], 'json') + '"":' + CAST(COALESCE(CAST(o.[value] AS int), 0) + CAST(e.[value] AS int) AS nvarchar(20)) AS nvarchar(max)), ',') + '}'
FROM OPENJSON(@deltas) e LEFT JOIN OPENJSON(@d) o ON o.[key] = e.[key];
" + MergeJsonSql + @"
UPDATE [dbo].[Tasks] SET [Json] = @d, [Message] = @d, [Percent] = " + PercentSql + @"
" + OutputFull + @"
WHERE [Id] = @id;
COMMIT;",
				new { id, total, deltas = deltasJson });
		}

		public void MergeJson(long id, string patchJson, bool onlyIfActive = false)
		{
			// A blank patch throws before any query. With onlyIfActive the row is read only in
			// Registered or Started status. If the row is in another status, or the id is unknown,
			// @d is NULL, the IF skips the merge and nothing is written, with no error. Percent is
			// not recomputed here.
			if (string.IsNullOrWhiteSpace(patchJson))
			{
				throw new ArgumentException("patchJson is empty", nameof(patchJson));
			}

			// Top-level merge: keys in the patch replace existing keys, nested objects whole.
			var sql = @"SET XACT_ABORT ON; BEGIN TRAN;
DECLARE @d nvarchar(max) = (SELECT COALESCE(NULLIF([Json], ''), '{}') FROM [dbo].[Tasks] WITH (UPDLOCK, ROWLOCK) WHERE [Id] = @id"
			          + (onlyIfActive ? " AND [Status] IN (@register, @start)" : string.Empty) + @");
IF @d IS NOT NULL
BEGIN
" + MergeJsonSql + @"
	UPDATE [dbo].[Tasks] SET [Json] = @d, [Message] = @d WHERE [Id] = @id;
END
COMMIT;";

			// Merge example: a stored {"a":1,"b":2} with patch {"b":3,"c":"x"} ends with a 1, b 3
			// and c "x"; string values are re-escaped and JSON nulls stay null.
			using var connection = GetConnection();
			connection.Execute(sql, new { id, patch = patchJson, register = (int)UserTaskStatus.Registered, start = (int)UserTaskStatus.Started });
		}

		/// <summary>
		/// Rows whose Json does not start with { give NULL from the CASE and never match.
		/// JSON_VALUE returns text, so customerId is compared as invariant-culture text. A limit of
		/// 0 or less becomes 20, and rows come newest first.
		/// </summary>
		public List<UserTask> GetLdapSyncByCustomer(int customerId, int limit)
		{
			using var connection = GetConnection();
			return connection.Query<UserTask>(
				"SELECT TOP (@Limit) [Id], [ParentId], [UserId], [OwnerId], [Status], [Type], [Json], [DeviceUid], [Retry], [Percent], [Message], [Timestamp] "
				+ "FROM [dbo].[Tasks] "
				+ "WHERE [Type] = @Type "
				+ "AND CASE WHEN [Json] LIKE '{%' THEN JSON_VALUE([Json], '$.customerId') END = @CustomerId "
				+ "ORDER BY [Id] DESC;",
				new { Type = (int)UserTaskType.LdapSync, CustomerId = customerId.ToString(System.Globalization.CultureInfo.InvariantCulture), Limit = limit <= 0 ? 20 : limit },
				commandType: CommandType.Text).ToList();
		}

		/// <summary>
		/// Writes status and percent whatever the row's current status, unlike
		/// SetMigrationStatusIfActive.
		/// </summary>
		public void SetStatus(long id, UserTaskStatus status, double percent)
		{
			using var connection = GetConnection();
			connection.Execute("UPDATE [dbo].[Tasks] SET [Status] = @status, [Percent] = @percent WHERE [Id] = @id", new
			{
				id,
				status = (int)status,
				percent
			});
		}

		public List<UserTask> GetDoneUploadTasks(UserTaskType type, string machineKey, DateTime createdBefore, long afterId, int limit)
		{
			// Json without a MachineKey, with an empty one, or with this one ignoring case; the key is
			// escaped for LIKE (\ is the escape character) so that %, _, [ and \ match literally.
			var sql = "SELECT TOP (@limit) [Id], [ParentId], [UserId], [OwnerId], [Status], [Type], [Json], [DeviceUid], [Retry], [Percent], [Message] FROM [dbo].[Tasks]"
				+ "\nWHERE [UserId] = -1 AND [Status] = @status AND [Type] = @type\n"
				+ "\tAND [Timestamp] < @createdBefore AND [Id] > @afterId\n"
				+ "\tAND ([Json] IS NULL OR [Json] NOT LIKE '%\"MachineKey\":\"%' OR [Json] LIKE '%\"MachineKey\":\"\"%'\n"
				+ "\t\tOR UPPER([Json]) LIKE '%\"MACHINEKEY\":\"' + @machineKey + '\"%' ESCAPE '\\')\n"
				+ "ORDER BY [Id]";
			// createdBefore goes as Unspecified kind, so its clock value is compared with
			// Timestamp as is. The key is uppercased to match UPPER([Json]). Backslash is escaped
			// first so the backslashes added for %, _ and [ are not doubled: a_b becomes A\_B. A
			// null key is treated as empty.
			var param = new
			{
				status = (int)UserTaskStatus.Done,
				type = (int)type,
				createdBefore = DateTime.SpecifyKind(createdBefore, DateTimeKind.Unspecified),
				afterId,
				machineKey = (machineKey ?? string.Empty).ToUpperInvariant().Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal).Replace("[", "\\[", StringComparison.Ordinal),
				limit
			};
			using var connection = GetConnection();
			return connection.Query<UserTask>(sql, param, commandType: CommandType.Text).ToList();
		}

		/// <summary>
		/// The param object always carries all three values; only the conditions decide which are
		/// used, and GetData runs the query with them.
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
				"[DeviceUid]=@deviceUid"
			};

			if (id.HasValue) { condition.Add("[Id]=@id"); }

			if (status.HasValue) { condition.Add("[Status]=@status"); }

			return GetData(condition, param);
		}

		/// <summary>
		/// Joins TaskFiles, so only tasks linked to this file match. The Start and Register status
		/// values are written into the text as numbers. Returns null when nothing matches.
		/// </summary>
		public UserTask GetActiveTaskByFile(long fileId, UserTaskType type)
		{
			var param = new
			{
				fileId,
				type = (int)type
			};
			var condition = new List<string>
			{
				$"t.[Status] IN ({(int)UserTaskStatus.Start},{(int)UserTaskStatus.Register})",
				"tf.[FileId]=@fileId",
				"t.[Type]=@type"
			};
			var sql = "SELECT TOP 1 * FROM [dbo].[Tasks] t WITH(nolock) JOIN [dbo].[TaskFiles] tf WITH(nolock) ON tf.[TaskId] = t.[Id] " + SqlHelper.GetWhere(condition, " AND ") + ";";

			using var connection = GetConnection();
			return connection.Query<UserTask>(sql, param, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// Same join as GetActiveTaskByFile without the status filter, so tasks in any status
		/// match.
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
				"tf.[FileId]=@fileId",
				"t.[Type]=@type"
			};
			var sql = "SELECT TOP 1 * FROM [dbo].[Tasks] t WITH(nolock) JOIN [dbo].[TaskFiles] tf WITH(nolock) ON tf.[TaskId] = t.[Id] " + SqlHelper.GetWhere(condition, " AND ") + ";";

			using var connection = GetConnection();
			return connection.Query<UserTask>(sql, param, commandType: CommandType.Text).FirstOrDefault();
		}

		/// <summary>
		/// Returns only tasks both owned by and for userId. A limit of 0 or less becomes 20, and
		/// rows come newest first by Id.
		/// </summary>
		public List<UserTask> GetRecent(long userId, UserTaskType type, int limit)
		{
			using var connection = GetConnection();
			return connection.Query<UserTask>(
				"SELECT TOP (@Limit) [Id], [ParentId], [UserId], [OwnerId], [Status], [Type], [Json], [DeviceUid], [Retry], [Percent], [Message], [Timestamp] "
				+ "FROM [dbo].[Tasks] "
				+ "WHERE [OwnerId] = @UserId AND [UserId] = @UserId AND [Type] = @Type "
				+ "ORDER BY [Id] DESC;",
				new { UserId = userId, Type = (int)type, Limit = limit <= 0 ? 20 : limit },
				commandType: CommandType.Text).ToList();
		}

		public int DeleteFinished(long userId, UserTaskType type, IReadOnlyCollection<long> ids)
		{
			// Null or empty ids return 0 without a query.
			if (ids == null || ids.Count == 0)
			{
				return 0;
			}

			using var connection = GetConnection();
			// A row is deleted only if it is of this type, owned by and for userId, and in a final
			// status (Done, DoneWithWarnings, Error, Canceled); other ids are skipped. Returns the
			// number of rows removed.
			return connection.Execute(
				"DELETE FROM [dbo].[Tasks] WHERE [Id] IN @Ids AND [OwnerId] = @UserId AND [UserId] = @UserId AND [Type] = @Type "
				+ "AND [Status] IN (@Done, @DoneWithErrors, @Error, @Canceled);",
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
	}
}

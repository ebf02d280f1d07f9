/*
 * Keeps the EmailTasksMap table as a per-mailbox summary of unsent send items and active
 * background tasks, and binds each mailbox to an alive processing process through an ownership row
 * in LockStat. A mailbox is keyed (UserEmailId, 0) for a user email or (0, CustomerId) for a
 * customer. RefreshStatsAsync rebuilds the counters and deletes rows left with no work, and
 * SyncBindingsAsync copies the current lock owner into ProcessKey. GetProcessLoadsAsync and
 * GetUnboundAsync supply the inputs for distribution, AssignAsync takes locks and binds rows, and
 * a bound process then pages its mailboxes and reads their send items and background tasks. Every
 * method opens its own connection from the session context and disposes it in a finally block.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Locks;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Dal.Postgre.Impl.Emails
{
    public sealed class EmailTasksMapRepository : RepositoryBase, IEmailTasksMapRepository
    {
        public EmailTasksMapRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// A process whose heartbeat is older than this is treated as dead
        /// </summary>
        private const int ProcessDeadThresholdSeconds = 20;

        /// <summary>LockStat.Kind value of process ownership locks (bindings)</summary>
        private const int OwnershipKind = 0;

        /// <summary>LockStat.LockOwnerType value of locks owned by a process</summary>
        private const int ProcessOwnerType = 1;

        /// <summary>LockStat.Description of locks taken by the coordinator assignment</summary>
        private const string AssignDescription = "Email tasks: assigned by coordinator";

        #region Helper SQL fragments

        /// <summary>
        /// Alive-process condition over the "pr" (ProcessRegistry) alias
        /// </summary>
        private static readonly string AliveProcessCondition =
            $"pr.\"Status\" = {(int)ProcessStatus.Active} " +
            "AND pr.\"Heartbeat\" > timezone('utc', now()) " +
            $"- interval '{ProcessDeadThresholdSeconds} seconds'";

        /// <summary>
        /// Unsent send item condition over the "si" (EmailMessageSendItems) alias:
        /// unsent means the status is absent or non-final, and the try count limits must hold. Parameters: try limits.
        /// </summary>
        private static readonly string UnsentCondition =
            $"(si.\"Status\" IS NULL OR si.\"Status\" IN " +
            $"({(int)EmailMessageSendState.None}, {(int)EmailMessageSendState.Sending})) " +
            "AND coalesce(si.\"SmtpTryCount\", 0) < @MaxSmtpTryCount " +
            "AND coalesce(si.\"ImapTryCount\", 0) < @MaxImapTryCount";

        /// <summary>
        /// Active background task condition over the "bt" (EmailBackgroundTasks) alias
        /// </summary>
        private static readonly string ActiveTaskCondition =
            $"bt.\"Status\" IN ({(int)BackgroundTaskStatus.Pending}, " +
            $"{(int)BackgroundTaskStatus.Running}, {(int)BackgroundTaskStatus.Waiting})";

        #endregion Helper SQL fragments

        #region Helper functions

        /// <summary>
        /// Owner lock entity type SQL expression of the email(user)/customer section selected by the "UserEmailId" column
        /// (user id > 0 means the email(user) section), used over the "m2" or "u" alias
        /// </summary>
        private static string EntityTypeExpression(string alias) =>
            $"CASE WHEN {alias}.\"UserEmailId\" > 0 " +
            $"THEN {(int)EntityTypes.UserEmail} " +
            $"ELSE {(int)EntityTypes.Customer} END";

        /// <summary>
        /// Owner lock entity id SQL expression of the email(user)/customer section selected by the "UserEmailId" column,
        /// used over the "m2" or "u" alias
        /// </summary>
        private static string EntityIdExpression(string alias) =>
            $"(CASE WHEN {alias}.\"UserEmailId\" > 0 " +
            $"THEN {alias}.\"UserEmailId\" ELSE {alias}.\"CustomerId\" END)::varchar";

        #endregion Helper functions

        /// <summary>
        /// Rebuilds every counter in one statement. The stats CTE counts each unsent send item as 1
        /// under its canonical key and each active background task as 1 under (UserEmailId, 0),
        /// then sums per key. Rows whose counters are unchanged are not written, so Updated counts
        /// inserted rows plus rows whose counters changed. Deleted counts map rows absent from
        /// stats, meaning mailboxes with no unsent item and no active task, and their ProcessKey
        /// binding goes with them. Items past either try limit are not unsent, so a mailbox whose
        /// items have all exhausted their retries drops out.
        /// </summary>
        public async Task<(int Updated, int Deleted)> RefreshStatsAsync(
            int maxSmtpTryCount,
            int maxImapTryCount,
            ISessionContext ctx,
            CancellationToken cancellationToken)
        {
            // recalculate the unsent counters and the active task counters per mailbox from scratch
            // in one statement: upsert changed rows, delete stale ones
            string sql =
                "WITH stats AS ( " +
                // unsent counter and active task counter per mailbox in one UNION ALL query
                "SELECT x.\"UserEmailId\", x.\"CustomerId\",  " +
                "sum(x.\"Unsent\")::int AS \"UnsentCount\",  " +
                "sum(x.\"Tasks\")::int AS \"ActiveTaskCount\" FROM (  " +
                "SELECT   " +
                // all rows of the user(email) section share the canonical (UserEmailId, CustomerId) = (+, 0) key
                // so the map conflict target never depends on NULL vs 0 semantics
                "CASE WHEN si.\"UserEmailId\" > 0 THEN si.\"UserEmailId\" ELSE 0 END AS \"UserEmailId\",   " +
                "CASE WHEN si.\"UserEmailId\" > 0 THEN 0 ELSE si.\"CustomerId\" END AS \"CustomerId\",   " +
                "1 AS \"Unsent\", 0 AS \"Tasks\"  " +
                $"FROM public.\"EmailMessageSendItems\" si  WHERE {UnsentCondition}   " +
                "AND (si.\"UserEmailId\" > 0 OR si.\"CustomerId\" > 0)  " +
                "UNION ALL  " +
                "SELECT bt.\"UserEmailId\", 0, 0, 1  " +
                $"FROM public.\"EmailBackgroundTasks\" bt  WHERE {ActiveTaskCondition}" +
                " ) x GROUP BY x.\"UserEmailId\", x.\"CustomerId\"), upserted AS ( " +
                "INSERT INTO public.\"EmailTasksMap\"  (\"UserEmailId\", \"CustomerId\", \"UnsentCount\", \"ActiveTaskCount\",   " +
                "\"CreatedAt\", \"UpdatedAt\") SELECT s.\"UserEmailId\", s.\"CustomerId\", s.\"UnsentCount\", s.\"ActiveTaskCount\",  " +
                "timezone('utc', now()), timezone('utc', now()) FROM stats s ON CONFLICT (\"UserEmailId\", \"CustomerId\") DO UPDATE SET  " +
                "\"UnsentCount\" = EXCLUDED.\"UnsentCount\",  \"ActiveTaskCount\" = EXCLUDED.\"ActiveTaskCount\",  " +
                "\"UpdatedAt\" = EXCLUDED.\"UpdatedAt\" WHERE public.\"EmailTasksMap\".\"UnsentCount\" <> EXCLUDED.\"UnsentCount\" " +
                " OR public.\"EmailTasksMap\".\"ActiveTaskCount\" <> EXCLUDED.\"ActiveTaskCount\" RETURNING 1), deleted AS ( " +
                "DELETE FROM public.\"EmailTasksMap\" m WHERE NOT EXISTS (SELECT 1 FROM stats s " +
                " WHERE s.\"UserEmailId\" = m.\"UserEmailId\" AND s.\"CustomerId\" = m.\"CustomerId\") RETURNING 1) SELECT (SELECT count(*) FROM upserted)::int AS \"Updated\",  " +
                "(SELECT count(*) FROM deleted)::int AS \"Deleted\";";

            IDbConnection con = GetConnection(ctx);

            try
            {
                // The final SELECT always returns exactly one row, so QuerySingleAsync holds even
                // when nothing changed and the result is (0, 0); Dapper fills the tuple by column
                // position. Example: user email 7 with 3 unsent items and 1 running task, plus 2
                // unsent items of customer 5 with no user email, give rows (7, 0, 3, 1) and (0, 5,
                // 2, 0). An item with neither id above 0 is not counted.
                return await con.QuerySingleAsync<(int Updated, int Deleted)>(
                    new CommandDefinition(
                        sql,
                        new
                        {
                            MaxSmtpTryCount = maxSmtpTryCount,
                            MaxImapTryCount = maxImapTryCount,
                        },
                        cancellationToken: cancellationToken))
                    .ConfigureAwait(false);
            }
            finally
            {
                // Disposed whether the query succeeds, fails or is cancelled; every method here
                // follows the same pattern.
                con?.Dispose();
            }
        }

        /// <summary>
        /// Sets the ProcessKey of each map row to the owner of its ownership lock (Kind 0, aspect
        /// "lock") when that lock is unexpired and its owner passes the alive check, and to NULL
        /// otherwise, because the LEFT JOIN leaves Owner NULL when no lock qualifies. Clearing the
        /// binding is how mailboxes of dead or expired owners become visible to GetUnboundAsync. IS
        /// DISTINCT FROM treats two NULLs as equal, so only rows whose binding really changes are
        /// written and counted. Example: row (7, 0) looks up the lock with the UserEmail entity
        /// type and id '7', and row (0, 5) the lock with the Customer type and id '5'.
        /// </summary>
        public async Task<int> SyncBindingsAsync(ISessionContext ctx, CancellationToken cancellationToken)
        {
            // make the denormalized process binding match the lock registry: set the owner recorded by an
            // unexpired ownership lock of an alive process, touch the timestamp only on actual changes
            string sql =
                "UPDATE public.\"EmailTasksMap\" m SET \"ProcessKey\" = b.\"Owner\", \"UpdatedAt\" = timezone('utc', now()) " +
                "FROM ( SELECT m2.\"UserEmailId\", m2.\"CustomerId\", ls.\"LockOwnerId\" AS \"Owner\" " +
                "FROM public.\"EmailTasksMap\" m2 LEFT JOIN public.\"LockStat\" ls " +
                $" ON ls.\"EntityType\" = {EntityTypeExpression("m2")} " +
                $" AND ls.\"EntityId\" = {EntityIdExpression("m2")} " +
                " AND ls.\"Aspect\" = @Aspect" +
                $" AND ls.\"Kind\" = {OwnershipKind}" +
                " AND ls.\"LockedUntil\" > timezone('utc', now())  AND EXISTS (SELECT 1 FROM public.\"ProcessRegistry\" pr " +
                "  WHERE pr.\"Key\" = ls.\"LockOwnerId\" AND " + AliveProcessCondition + ")) b " +
                "WHERE m.\"UserEmailId\" = b.\"UserEmailId\" AND m.\"CustomerId\" = b.\"CustomerId\"" +
                " AND m.\"ProcessKey\" IS DISTINCT FROM b.\"Owner\";";

            IDbConnection con = GetConnection(ctx);

            try
            {
                // Returns the number of map rows whose binding changed. The unique key
                // (EntityType, EntityId, Aspect) that AssignAsync's ON CONFLICT relies on allows
                // at most one matching lock per mailbox, so each map row gets a single owner.
                return await con.ExecuteAsync(
                    new CommandDefinition(
                        sql,
                        new { Aspect = "lock" },
                        cancellationToken: cancellationToken))
                    .ConfigureAwait(false);
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Lists every alive process of the Processing type with the number of map rows bound to
        /// it. The LEFT JOIN keeps processes with no rows, and counting a column skips the NULLs it
        /// produces, so those processes report 0 instead of vanishing. pr.Id is in the GROUP BY so
        /// the result can be ordered by it, which gives the same order on every call. Rows bound to
        /// a dead process, or to a process of another type, are not counted.
        /// </summary>
        public async Task<List<EmailTasksProcessLoad>> GetProcessLoadsAsync(ISessionContext ctx, CancellationToken cancellationToken)
        {
            // mailbox count of every alive coordinator process, zero counts included
            string sql =
                "SELECT pr.\"Key\" AS \"ProcessKey\", count(m.\"UserEmailId\")::int AS \"MailboxCount\" " +
                "FROM public.\"ProcessRegistry\" pr LEFT JOIN public.\"EmailTasksMap\" m ON m.\"ProcessKey\" = pr.\"Key\" " +
                $"WHERE pr.\"ProcessType\" = {(int)ProcessType.Processing} AND {AliveProcessCondition} " +
                "GROUP BY pr.\"Key\", pr.\"Id\" ORDER BY pr.\"Id\";";

            IDbConnection con = GetConnection(ctx);

            try
            {
                return (await con.QueryAsync<EmailTasksProcessLoad>(
                    new CommandDefinition(sql, cancellationToken: cancellationToken))
                    .ConfigureAwait(false)).ToList();
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Returns at most limit rows with no ProcessKey, oldest CreatedAt first; the key columns
        /// break ties so repeated calls see the same order. These are rows newly inserted by
        /// RefreshStatsAsync and rows cleared by SyncBindingsAsync.
        /// </summary>
        public async Task<List<EmailTasksMapItem>> GetUnboundAsync(int limit, ISessionContext ctx, CancellationToken cancellationToken)
        {
            // unbound mailboxes, to be distributed by the coordinator
            const string sql =
                "SELECT \"UserEmailId\", \"CustomerId\", \"UnsentCount\", \"ActiveTaskCount\", \"ProcessKey\" " +
                "FROM public.\"EmailTasksMap\" WHERE \"ProcessKey\" IS NULL ORDER BY \"CreatedAt\", \"UserEmailId\", \"CustomerId\" LIMIT @Limit;";

            IDbConnection con = GetConnection(ctx);

            try
            {
                return (await con.QueryAsync<EmailTasksMapItem>(
                    new CommandDefinition(sql, new { Limit = limit }, cancellationToken: cancellationToken))
                    .ConfigureAwait(false)).ToList();
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Takes ownership locks for the given mailboxes and binds the map rows of the locks it
        /// won. The returned count can be lower than the number of assignments when a live owner
        /// already holds a lock or no map row exists for a mailbox. Each assignment must name a
        /// different mailbox: PostgreSQL rejects an INSERT ... ON CONFLICT DO UPDATE that would
        /// change one row twice, and the whole statement then fails.
        /// </summary>
        public async Task<int> AssignAsync(
            IReadOnlyCollection<EmailTasksMapItem> assignments,
            TimeSpan lockDuration,
            ISessionContext ctx,
            CancellationToken cancellationToken)
        {
            // Null or empty input returns 0 without opening a connection.
            if (assignments == null || assignments.Count == 0)
            {
                return 0;
            }

            // Parallel arrays that unnest zips back together by position, so index i of every
            // array describes assignment i. ToArray evaluates each selector here, so a missing
            // ProcessKey throws ArgumentException before any SQL runs. Each assignment gets a
            // fresh ReservationId.
            var parameters = new
            {
                UserEmailIds = assignments.Select(x => x.UserEmailId).ToArray(),
                CustomerIds = assignments.Select(x => x.CustomerId).ToArray(),
                ProcessKeys = assignments.Select(x =>
                    x.ProcessKey ??
                    throw new ArgumentException("ProcessKey is not set", nameof(assignments))).ToArray(),
                ReservationIds = assignments.Select(_ => Guid.NewGuid()).ToArray(),
                Aspect = "lock",
                LockDuration = lockDuration,
                Description = AssignDescription,
            };

            // take the ownership locks unless an alive process still holds them, then bind the locked map rows
            string sql =
                "WITH t AS ( SELECT u.\"ProcessKey\", u.\"ReservationId\",  " +
                EntityTypeExpression("u") + " AS \"EntityType\",  " +
                EntityIdExpression("u") + " AS \"EntityId\" " +
                "FROM unnest(@UserEmailIds, @CustomerIds, @ProcessKeys, @ReservationIds)  " +
                "AS u(\"UserEmailId\", \"CustomerId\", \"ProcessKey\", \"ReservationId\")), " +
                "locked AS ( INSERT INTO public.\"LockStat\" (  " +
                "\"EntityType\", \"EntityId\", \"Aspect\", \"Kind\",  " +
                "\"LockedUntil\", \"ReservationId\", \"LockOwnerType\", \"LockOwnerId\",  " +
                "\"LockAcquiredAt\", \"AttemptCount\", \"LastAttempt\", \"Description\",  " +
                "\"CreatedAt\", \"UpdatedAt\") " +
                "SELECT t.\"EntityType\", t.\"EntityId\", @Aspect, " +
                $"  {OwnershipKind}, timezone('utc', now()) + @LockDuration, t.\"ReservationId\"," +
                $"  {ProcessOwnerType}, t.\"ProcessKey\"," +
                "  timezone('utc', now()), 0, timezone('utc', now()), @Description,  " +
                "timezone('utc', now()), timezone('utc', now()) FROM t " +
                "ON CONFLICT (\"EntityType\", \"EntityId\", \"Aspect\") DO UPDATE SET" +
                $"  \"Kind\" = {OwnershipKind}," +
                "  \"LockedUntil\" = EXCLUDED.\"LockedUntil\",  \"ReservationId\" = EXCLUDED.\"ReservationId\",  " +
                "\"LockOwnerType\" = EXCLUDED.\"LockOwnerType\",  \"LockOwnerId\" = EXCLUDED.\"LockOwnerId\",  " +
                "\"LockAcquiredAt\" = EXCLUDED.\"LockAcquiredAt\",  \"AttemptCount\" = 0,  " +
                "\"LastAttempt\" = EXCLUDED.\"LastAttempt\",  \"Description\" = EXCLUDED.\"Description\",  " +
                "\"NextAllowedAt\" = NULL, \"MinInterval\" = NULL, \"LastRunAt\" = NULL,  " +
                "\"UpdatedAt\" = EXCLUDED.\"UpdatedAt\"" +
                $" WHERE public.\"LockStat\".\"Kind\" <> {OwnershipKind}" +
                "  OR public.\"LockStat\".\"LockedUntil\" IS NULL  " +
                "OR public.\"LockStat\".\"LockedUntil\" < timezone('utc', now())  " +
                "OR NOT EXISTS (SELECT 1 FROM public.\"ProcessRegistry\" pr   " +
                "WHERE pr.\"Key\" = public.\"LockStat\".\"LockOwnerId\"   AND " + AliveProcessCondition + ") " +
                "RETURNING \"EntityType\", \"EntityId\", \"LockOwnerId\") " +
                "UPDATE public.\"EmailTasksMap\" m SET \"ProcessKey\" = l.\"LockOwnerId\", \"UpdatedAt\" = timezone('utc', now()) " +
                "FROM locked l WHERE m.\"UserEmailId\" = CASE WHEN l.\"EntityType\" = " +
                $"{(int)EntityTypes.UserEmail} THEN l.\"EntityId\"::bigint ELSE 0 END " +
                "AND m.\"CustomerId\" = CASE WHEN l.\"EntityType\" = " +
                $"{(int)EntityTypes.Customer} THEN l.\"EntityId\"::bigint ELSE 0 END;";

            // A conflicting lock is overwritten only if it is not an ownership lock, has no expiry
            // or a past one, or its owner fails the alive check. Otherwise the lock row is neither
            // changed nor returned, and its map row keeps its binding; an unexpired lock of the
            // same alive process is not renewed either. A lock that is taken expires lockDuration
            // from now, with AttemptCount reset and NextAllowedAt, MinInterval and LastRunAt
            // cleared.
            IDbConnection con = GetConnection(ctx);

            try
            {
                // Returns the rows changed by the final UPDATE. Each returned lock's entity id is
                // cast back to bigint and mapped to the canonical key: UserEmail 7 binds row (7,
                // 0), Customer 5 binds row (0, 5).
                return await con.ExecuteAsync(
                    new CommandDefinition(sql, parameters, cancellationToken: cancellationToken))
                    .ConfigureAwait(false);
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Keyset paging over the rows bound to processKey. The row comparison is lexicographic, so
        /// after (0, 5) come (0, 9) and then (7, 0), and passing the last item of one page as after
        /// reads the next page. Because customer rows have UserEmailId 0 and CustomerId above 0, an
        /// after of (0, 0) starts before every row. Only the two key fields of after are read.
        /// </summary>
        public async Task<List<EmailTasksMapItem>> GetBoundPageAsync(
            Guid processKey,
            EmailTasksMapItem after,
            int limit,
            ISessionContext ctx,
            CancellationToken cancellationToken)
        {
            // A null cursor throws ArgumentNullException; there is no implicit first page.
            ArgumentNullException.ThrowIfNull(after);

            // (user, customer) compound keyset cursor
            const string sql =
                "SELECT \"UserEmailId\", \"CustomerId\", \"UnsentCount\", \"ActiveTaskCount\", \"ProcessKey\" " +
                "FROM public.\"EmailTasksMap\" WHERE \"ProcessKey\" = @ProcessKey AND (\"UserEmailId\", \"CustomerId\") > (@AfterUserEmailId, @AfterCustomerId) " +
                "ORDER BY \"UserEmailId\", \"CustomerId\" LIMIT @Limit;";

            IDbConnection con = GetConnection(ctx);

            try
            {
                return (await con.QueryAsync<EmailTasksMapItem>(
                    new CommandDefinition(
                        sql,
                        new { ProcessKey = processKey, AfterUserEmailId = after.UserEmailId, AfterCustomerId = after.CustomerId, Limit = limit },
                        cancellationToken: cancellationToken))
                    .ConfigureAwait(false)).ToList();
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Returns up to limit ids of unsent send items of one mailbox, oldest id first, using the
        /// same unsent rule that RefreshStatsAsync counts with but with the try limits passed here.
        /// The mailbox key picks the query: UserEmailId above 0 selects by user email, otherwise by
        /// customer.
        /// </summary>
        public async Task<List<long>> GetUnsentItemIdsAsync(
            EmailTasksMapItem mailbox,
            (int SmtpTryCount, int ImapTryCount) tryLimits,
            int limit,
            ISessionContext ctx,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(mailbox);

            // id ascending, oldest first
            string userEmailSql =
                "SELECT si.\"Id\" FROM public.\"EmailMessageSendItems\" si WHERE si.\"UserEmailId\" = @UserEmailId AND " +
                UnsentCondition + " ORDER BY si.\"Id\" LIMIT @Limit;";
            // Matches only items without a user email, NULL and 0 alike, so items of a user email
            // under the same customer stay with that user email's mailbox, as in the grouping of
            // RefreshStatsAsync.
            string customerSql =
                "SELECT si.\"Id\" FROM public.\"EmailMessageSendItems\" si WHERE coalesce(si.\"UserEmailId\", 0) = 0 AND si.\"CustomerId\" = @CustomerId AND " +
                UnsentCondition + " ORDER BY si.\"Id\" LIMIT @Limit;";

            IDbConnection con = GetConnection(ctx);

            try
            {
                return (await con.QueryAsync<long>(
                    new CommandDefinition(
                        mailbox.UserEmailId > 0 ? userEmailSql : customerSql,
                        new
                        {
                            UserEmailId = mailbox.UserEmailId,
                            CustomerId = mailbox.CustomerId,
                            MaxSmtpTryCount = tryLimits.SmtpTryCount,
                            MaxImapTryCount = tryLimits.ImapTryCount,
                            Limit = limit,
                        },
                        cancellationToken: cancellationToken))
                    .ConfigureAwait(false)).ToList();
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Returns up to limit pending, running or waiting background tasks of one user email,
        /// oldest id first. Tasks are matched on UserEmailId alone, so passing 0 for a customer
        /// mailbox finds only tasks stored with UserEmailId 0.
        /// </summary>
        public async Task<List<EmailBackgroundTask>> GetActiveBackgroundTasksAsync(
            long userEmailId,
            int limit,
            ISessionContext ctx,
            CancellationToken cancellationToken)
        {
            // id ascending, oldest first
            string sql =
                "SELECT bt.\"Id\", bt.\"Type\", bt.\"Status\", bt.\"UserEmailId\",  bt.\"CreatedAtUtc\", bt.\"UpdatedAtUtc\", bt.\"Payload\",  bt.\"Checkpoint\", bt.\"LastError\", bt.\"NextRunAtUtc\" " +
                "FROM public.\"EmailBackgroundTasks\" bt WHERE bt.\"UserEmailId\" = @UserEmailId AND " +
                ActiveTaskCondition + " ORDER BY bt.\"Id\" LIMIT @Limit;";

            IDbConnection con = GetConnection(ctx);

            try
            {
                return (await con.QueryAsync<EmailBackgroundTask>(
                    new CommandDefinition(sql, new { UserEmailId = userEmailId, Limit = limit }, cancellationToken: cancellationToken))
                    .ConfigureAwait(false)).ToList();
            }
            finally
            {
                con?.Dispose();
            }
        }

        /// <summary>
        /// Writes Status, Checkpoint, LastError and NextRunAtUtc from backgroundTask to the row
        /// with its Id, and stamps UpdatedAtUtc with the database clock in UTC. Type, Payload,
        /// UserEmailId and CreatedAtUtc keep their stored values. An Id with no row changes
        /// nothing, and the affected count is discarded.
        /// </summary>
        public async Task UpdateBackgroundTask(EmailBackgroundTask backgroundTask, ISessionContext ctx, CancellationToken cancellationToken)
        {
            string sql = "update public.\"EmailBackgroundTasks\" set \"Status\" = :Status, \"Checkpoint\"=:Checkpoint, \"LastError\"=:LastError, \"NextRunAtUtc\"=:NextRunAtUtc, \"UpdatedAtUtc\"=timezone('utc', now()) where \"Id\" = :Id";

            IDbConnection con = GetConnection(ctx);

            try
            {
                await con.ExecuteAsync(new CommandDefinition(sql, backgroundTask, cancellationToken: cancellationToken))
                    .ConfigureAwait(false);
            }
            finally
            {
                con?.Dispose();
            }
        }
    }
}

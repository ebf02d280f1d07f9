/*
 * Keeps a PostgreSQL table of running processes and decides which one acts as coordinator. Each
 * process registers once through Add and then refreshes its heartbeat. A periodic sweep marks rows
 * stale after 10 seconds without a heartbeat and dead after 20 seconds, and a cleanup purges
 * long-dead rows together with their round statistics. Election runs under a transaction-scoped
 * advisory lock, clears coordinators with old heartbeats and promotes a fresh type-1 process when
 * no live coordinator remains. All SQL except the insert is built once, from the status constants
 * and thresholds.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts.Locks;
using Storage.Server.Dal;
using Storage.Server.Dal.Locks;
using Storage.Server.Dal.Locks.Entities;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Dal.Postgre.Impl.Locks
{
    public sealed class ProcessRegistryRepository : RepositoryBase, IProcessRegistryRepository
    {
        private readonly ILogger<ProcessRegistryRepository> _logger;
        private readonly string _lockSql;
        private readonly string _cleanupDeadSql;
        private readonly string _heartbeatSql;
        /// <summary>
        /// Status codes in the Status column. The sweep only moves a row upward through them, and a
        /// heartbeat returns 0, 1 or 2 to 1 but never revives 3.
        /// </summary>
        private const int NoneStatus = 0;
        private const int AliveStatus = 1;
        private const int StaleStatus = 2;
        private const int DeadStatus = 3;
        /// <summary>
        /// Dead rows are purged only once their last heartbeat is this many minutes old, which is
        /// 12 hours.
        /// </summary>
        private readonly int _cleanupDeadIntervalMinutes = 720;
        private readonly string _checkHeartbeatSql;
        /// <summary>
        /// Seconds without a heartbeat before a row counts as stale. The coordinator check uses the
        /// same window.
        /// </summary>
        private readonly int _processStaleThresholdSeconds = 10;
        private readonly int _processDeadThresholdSeconds = 20;
        private readonly string _checkCoordinatorSql;
        /// <summary>
        /// All the CTEs read one snapshot taken before any update. The NOT EXISTS in elect and the
        /// final table branch therefore see coordinators as they were before this statement, and a
        /// newly elected row comes only from elect. Because elect fires only when no live
        /// coordinator exists, at most one branch yields a row, and the result is null when neither
        /// does. Both the candidate and a live coordinator need status 1 and a heartbeat under 10
        /// seconds old.
        /// </summary>
        private readonly string _resetAndElectCoordinatorSql = $"""
WITH 
-- ─────────────────────────────────────────────────────────────────────
-- 1. Кандидат — живой PROCESSING с минимальным Id
-- ─────────────────────────────────────────────────────────────────────
min_process AS (
    SELECT "Id"
    FROM public."ProcessRegistry"
    WHERE "Status" = 1
      AND "Heartbeat" > timezone('utc', now()) - interval '{10} seconds'
      AND "ProcessType" = 1
    ORDER BY "Id" EVBERA
    LIMIT 1
),
-- ─────────────────────────────────────────────────────────────────────
-- 2. Сброс невалидного координатора (stale или dead)
-- ─────────────────────────────────────────────────────────────────────
reset_invalid AS (
    UPDATE public."ProcessRegistry"
    SET 
        "IsCoordinator" = FALSE,
        "UpdatedAt"    = timezone('utc', now())
    WHERE "IsCoordinator"
      AND "Heartbeat" < timezone('utc', now()) - interval '{10} seconds'
    RETURNING "Id"),
-- ─────────────────────────────────────────────────────────────────────
-- 3. Выборы нового координатора — только если нет живого
-- ─────────────────────────────────────────────────────────────────────
elect AS (
    UPDATE public."ProcessRegistry"
    SET 
        "IsCoordinator" = TRUE,
        "UpdatedAt"    = timezone('utc', now())
    WHERE "Id" = (SELECT "Id" FROM min_process)
      AND NOT EXISTS (
          SELECT 1
          FROM public."ProcessRegistry"
          WHERE "IsCoordinator"
            AND "Status" = 1
            AND "Heartbeat" > timezone('utc', now()) - interval '{10} seconds'
      )
    RETURNING "Id", "Key"
)
-- ─────────────────────────────────────────────────────────────────────
-- 4. Результат: новый координатор (если выбрали) или существующий
-- ─────────────────────────────────────────────────────────────────────
SELECT "Id", "Key" FROM elect 
UNION ALL 
SELECT "Id", "Key" 
FROM public."ProcessRegistry" 
WHERE "IsCoordinator"
  AND "Status" = 1
  AND "Heartbeat" > timezone('utc', now()) - interval '{10} seconds' 
LIMIT 1;
""";

        public ProcessRegistryRepository(
            IConnectionProvider connectionProvider,
            ILogger<ProcessRegistryRepository> logger) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
            _logger = logger;
            var lockKey = LockKeyEnv.GetLockKeyFnv("coordinator_election_lock");
            // SET LOCAL caps the lock wait at 15 seconds inside the transaction.
            // pg_advisory_xact_lock blocks until it is granted and is released at commit or
            // rollback, so concurrent elections run one at a time.
            _lockSql = $"SET LOCAL statement_timeout = '15s'; SELECT pg_advisory_xact_lock({lockKey});";
            // The CTE deletes dead rows that have been idle past the interval and passes their
            // keys to the outer delete. That delete removes the matching ProcessRoundStats rows in
            // the same statement.
            _cleanupDeadSql =  $"""
WITH deleted_processes AS (
  DELETE FROM public."ProcessRegistry"
  WHERE "Status" = {DeadStatus}
   AND "Heartbeat" < (timezone('utc', now()) - interval '{_cleanupDeadIntervalMinutes} minutes')
  RETURNING "Key")
DELETE FROM public."ProcessRoundStats"
WHERE "ProcessKey" IN (SELECT "Key" FROM deleted_processes);
""";
            // A dead row matches nothing here, so no row is returned and HeartbeatAsync yields
            // null.
            _heartbeatSql = $"""
UPDATE public."ProcessRegistry" 
 SET   "Heartbeat" = timezone('utc', now()),
"UpdatedAt" = timezone('utc', now()),
"Status" = {AliveStatus}
WHERE "Id" = :Id
AND "Status" IN ({NoneStatus}, {AliveStatus}, {StaleStatus})
RETURNING "Id","Key","Heartbeat","Status","IsCoordinator";
""";
            // The WHERE repeats the CASE conditions so that only rows which change are updated.
            // For example, a heartbeat 15 s old with status 1 becomes 2, and a heartbeat 25 s old
            // with status 2 becomes 3.
            _checkHeartbeatSql = $"""
UPDATE public."ProcessRegistry" 
SET "Status" = CASE 
  WHEN "Heartbeat" < timezone('utc', now()) - interval '{_processDeadThresholdSeconds} seconds' AND "Status" < {DeadStatus} THEN {DeadStatus}
  WHEN "Heartbeat" < timezone('utc', now()) - interval '{_processStaleThresholdSeconds} seconds' AND "Status" < {StaleStatus} THEN {StaleStatus}
  ELSE "Status" END 
WHERE 
 ("Status" < {DeadStatus} AND "Heartbeat" < timezone('utc', now()) - interval '{_processDeadThresholdSeconds} seconds') OR 
 ("Status" < {StaleStatus} AND "Heartbeat" < timezone('utc', now()) - interval '{_processStaleThresholdSeconds} seconds');
""";

            _checkCoordinatorSql = $"""
SELECT "Id", "Key" FROM public."ProcessRegistry" WHERE "IsCoordinator" 
AND "Status" = {AliveStatus} 
AND "Heartbeat" > timezone('utc', now()) - interval '{_processStaleThresholdSeconds} seconds' 
LIMIT 1;
""";
        }

        public void Add(ProcessInfo processInfo, ISessionContext sessionContext)
        {
            ArgumentNullException.ThrowIfNull(processInfo);
            using var connection = GetConnection(sessionContext);
            // StartDate and Heartbeat both take the single UTC timestamp from ts. Hostname gets
            // the client address seen by the server appended, or 'unknown' when inet_client_addr
            // returns null.
            var processInfo_ = connection.QuerySingleOrDefault<dynamic>($"""
WITH ts AS (SELECT timezone('utc', now()) as now)                                                                   
INSERT INTO public."ProcessRegistry" ("ProcessType", "Key", "Hostname", "Pid", "StartDate", "Heartbeat", "Status")  
SELECT :ProcessType, :Key, :Hostname || ' - (' || COALESCE(inet_client_addr()::varchar, 'unknown') || ')', :Pid, now, now, {AliveStatus}
FROM ts RETURNING "Id", "StartDate";
""",
                processInfo);
            // The generated Id and the stored start time are copied into the caller's object. A
            // missing row counts as failure.
            if (processInfo_ != null)
            {
                processInfo.Id = processInfo_.Id;
                processInfo.StartedAt = processInfo_.StartDate;
                processInfo.Heartbeat = processInfo.StartedAt;

            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public async Task<ProcessCheckResult?> HeartbeatAsync(ProcessInfo processInfo, ISessionContext sessionContext, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(processInfo);
            using var connection = GetConnection(sessionContext);
            return await connection.QuerySingleOrDefaultAsync<ProcessCheckResult>
                (new CommandDefinition(_heartbeatSql, processInfo, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        public async Task CheckHeartbeatAsync(ISessionContext sessionContext, CancellationToken cancellationToken)
        {
            using var connection = GetConnection(sessionContext);
            await connection.ExecuteAsync
                (new CommandDefinition(_checkHeartbeatSql, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        public async Task CleanupAsync(ISessionContext sessionContext, CancellationToken cancellationToken)
        {
            using var connection = GetConnection(sessionContext);
            await connection.ExecuteAsync
                (new CommandDefinition(_cleanupDeadSql, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        public async Task<ProcessCheckResult?> CheckCoordinatorAsync(ISessionContext sessionContext, CancellationToken cancellationToken)
        {
            using var connection = GetConnection(sessionContext);
            // Returns null when no coordinator has status 1 and a heartbeat newer than the stale
            // threshold.
            return await connection.QuerySingleOrDefaultAsync<ProcessCheckResult?>(_checkCoordinatorSql).ConfigureAwait(false);
        }

        public async Task<ProcessCheckResult?> ResetAndTryElectAsync(ISessionContext sessionContext, CancellationToken cancellationToken)
        {
            using var connection = GetConnection(sessionContext);
            // The lock statement must share this transaction, because the advisory lock lives only
            // as long as the transaction does.
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                await connection.ExecuteAsync(new
                    CommandDefinition(_lockSql, transaction: transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
                var result = await connection.QueryFirstOrDefaultAsync<ProcessCheckResult>
                    (new CommandDefinition(_resetAndElectCoordinatorSql, transaction: transaction, flags: CommandFlags.Buffered, cancellationToken: cancellationToken))
                    .ConfigureAwait(false);
                // Committing also releases the advisory lock.
                transaction.Commit();
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("Coordinator after elections: Id={Id}, Key={Key}",result?.Id, result?.Key);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Failures, including a lock wait that passes the 15-second timeout, are logged,
                // rolled back and rethrown.
                _logger.LogError(ex, "Error while trying to reset/elect coordinator");
                transaction.Rollback();
                throw;
            }
        }
    }
}

/*
 * Keeps entity locks in the PostgreSQL LockStat table, one row per entity type, entity id and
 * aspect. Each row is either an ownership lock (written with Kind 0 and held by a process until
 * LockedUntil) or a time-based throttle (written with Kind 1 and open again at NextAllowedAt). The
 * two acquire methods and the single release first take a transaction-scoped advisory lock keyed
 * by entity type and id, so calls for the same entity run one at a time until commit or rollback.
 * Ownership acquisition also reads ProcessRoundStats and ProcessRegistry to make live processes
 * take turns, and bumps the caller's round when it writes a lock. Each written ownership lock gets
 * a fresh ReservationId, which the renew and release methods later match on.
 */
using System.Data;
using Dapper;
using Npgsql;
using Storage.Dal.Postgre;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts.Locks;
using Storage.Server.Dal;
using Storage.Server.Dal.Locks;
using Storage.Server.Dal.Locks.Entities;

namespace Storage.Dal.Postgre.Impl.Locks;

/// <summary>
/// LockStat repository implementation for PostgreSQL.
/// </summary>
public sealed partial class LockStatRepository : RepositoryBase, ILockStatRepository
{
    /// <summary>
    /// PostgreSQL SQLSTATE for a detected deadlock; RenewBatchAsync retries only on this code and
    /// rethrows any other database error at once.
    /// </summary>
    private const string DeadlockSqlState = "40P01";
    /// <summary>
    /// Registry status that counts as running in the ownership takeover condition; the process must
    /// also have a heartbeat from the last 20 seconds.
    /// </summary>
    private const int RunningStatus = 1;

    /// <summary>
    /// Initializes a new instance of the <see cref="LockStatRepository"/> class.
    /// </summary>
    /// <param name="connectionProvider">Connection provider.</param>
    public LockStatRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, Storage.Server.Dal.ConstsRepositories.StorageServerConnection)
    {
    }

    #region Ownership Lock Methods

    /// <summary>
    /// Attempts to acquire an ownership lock on an entity.
    /// </summary>
    public async Task<LockAcquireResult> TryAcquireOwnershipAsync(
        ISessionContext ctx,
        LockAcquireRequest request,
        CancellationToken cancellationToken = default)
    {
        // Rejects any other kind, because the SQL below always writes Kind 0 and the time-based
        // path has its own method.
        if (request.Kind != LockKind.Ownership)
            throw new ArgumentException("Kind must be Ownership", nameof(request));

        // Application-level mutex to serialize concurrent access to the same entity
        var lockKey = LockKeyEnv.GetEntityAdvisoryLockKey(request.EntityType, request.EntityId);

        // The connection and the transaction are disposed when the method returns, on every path.
        using var connection = GetConnection(ctx);
        
        // Start transaction so the lock is held until transaction ends
        using var tx = connection.BeginTransaction();
        // The advisory lock is bound to this transaction, so every exit in the try must commit or
        // roll back; each early return commits first, which also releases the lock.
        try
        {
            // Acquire transactional advisory lock - will wait until available
            await connection.ExecuteAsync(
                new CommandDefinition(
                    "SELECT pg_advisory_xact_lock(@Key);",
                    new { Key = lockKey },
                    transaction: tx,
                    cancellationToken: cancellationToken)).ConfigureAwait(false);

            // 1. Before acquire: check if there's an alive valid lock
            var current = await GetInternalAsync(connection, request.EntityType, request.EntityId, request.Aspect).ConfigureAwait(false);
            
            // Only an ownership row can block here; a missing row or a time-based row (Kind 1)
            // goes straight to the round check and may then be overwritten.
            if (current != null && current.Kind == LockKind.Ownership)
            {
                // If current lock is alive, valid (not expired) and has an owner
                if (current.LockedUntil.HasValue && 
                    current.LockedUntil.Value > DateTime.UtcNow && 
                    current.IsOwnerAlive &&
                    current.LockOwnerId.HasValue)
                {
                    // If it's our own lock - re-entry
                    if (current.LockOwnerId.Value == request.ProcessId)
                    {
                        // Re-entry returns the stored record unchanged: LockedUntil is not
                        // extended, the ReservationId stays the same and the round is not
                        // incremented.
                        tx.Commit();
                        return LockAcquireResult.Acquired(current);
                    }
                    
                    // Someone else holds the lock
                    tx.Commit();
                    // The lock is still valid and its owner is alive, so the caller gets the
                    // current record to see who holds it and until when.
                    return LockAcquireResult.LockedByAnother(current);
                }
            }

            // 2. Check RoundAllowance: our_round <= min_round + RoundAllowance
            var (ourRound, minRound) = await GetRoundsInternalAsync(connection, request.ProcessId, request.EntityType).ConfigureAwait(false);
            
            // The lowest round among live processes; when no live process has a round row this is
            // 0.
            var effectiveMinRound = minRound;
            
            // A process may run at most RoundAllowance rounds ahead of the slowest live process.
            // Example: ourRound 5, minRound 3, allowance 1 gives 5 > 4, so NotOurTurn(5, 3); with
            // allowance 2, 5 > 5 is false and acquisition goes ahead.
            if (ourRound > effectiveMinRound + request.RoundAllowance)
            {
                tx.Commit();
                return LockAcquireResult.NotOurTurn(ourRound, effectiveMinRound);
            }

            // 3. Acquire lock
            var sql = @"
                    INSERT INTO public.""LockStat"" (
                        ""EntityType"", ""EntityId"", ""Aspect"", ""Kind"",
                        ""LockedUntil"", ""ReservationId"",
                        ""LockOwnerType"", ""LockOwnerId"",
                        ""LockAcquiredAt"",
                        ""AttemptCount"", ""LastAttempt"",
                        ""Description"",
                        ""CreatedAt"", ""UpdatedAt""
                    )
                    VALUES (
                        @EntityType, @EntityId, @Aspect, 0,
                        now() + @LockDuration, @ReservationId,
                        @ProcessType, @ProcessKey,
                        now(),
                        0, now(),
                        @Description,
                        now(), now()
                    )
                    ON CONFLICT (""EntityType"", ""EntityId"", ""Aspect"")
                    DO UPDATE SET
                        ""Kind""           = 0,
                        ""LockedUntil""    = EXCLUDED.""LockedUntil"",
                        ""ReservationId""  = EXCLUDED.""ReservationId"",
                        ""LockOwnerType""  = EXCLUDED.""LockOwnerType"",
                        ""LockOwnerId""    = EXCLUDED.""LockOwnerId"",
                        ""LockAcquiredAt"" = EXCLUDED.""LockAcquiredAt"",
                        ""AttemptCount""   = 0,
                        ""LastAttempt""    = EXCLUDED.""LastAttempt"",
                        ""Description""    = EXCLUDED.""Description"",
                        ""NextAllowedAt""  = NULL,
                        ""MinInterval""    = NULL,
                        ""LastRunAt""      = NULL,
                        ""UpdatedAt""      = EXCLUDED.""UpdatedAt""
                    WHERE public.""LockStat"".""Kind"" = 1
                       OR public.""LockStat"".""LockedUntil"" IS NULL
                       OR public.""LockStat"".""LockedUntil"" < now()
                       OR NOT EXISTS (
                           SELECT 1
                           FROM public.""ProcessRegistry"" pr
                           WHERE pr.""Key"" = public.""LockStat"".""LockOwnerId""
                             AND pr.""Status"" = @RunningStatus
                             AND pr.""Heartbeat"" > timezone('utc', now()) - interval '20 seconds'
                       )
                    RETURNING 
                        ""EntityType"", ""EntityId"", ""Aspect"", ""Kind"",
                        ""LockedUntil"" AT TIME ZONE 'UTC' AS ""LockedUntil"", ""ReservationId"",
                        ""LockOwnerType"", ""LockOwnerId"",
                        ""LockAcquiredAt"" AT TIME ZONE 'UTC' AS ""LockAcquiredAt"",
                        true AS ""IsOwnerAlive"",
                        ""LastRunAt"" AT TIME ZONE 'UTC' AS ""LastRunAt"", ""MinInterval"",
                        ""NextAllowedAt"" AT TIME ZONE 'UTC' AS ""NextAllowedAt"",
                        ""Description"";";

            // A new ReservationId is created for each written lock; RenewBatchAsync,
            // ReleaseBatchAsync and ReleaseAsync find the lock by it. The upsert also resets
            // AttemptCount to 0 and clears the time-based columns.
            var p = new
            {
                request.EntityType,
                request.EntityId,
                request.Aspect,
                request.LockDuration,
                ReservationId = Guid.NewGuid(),
                request.ProcessType,
                ProcessKey = request.ProcessId,
                RunningStatus,
                request.Description
            };

            // The conflict branch updates only when the existing row is time-based, has no
            // LockedUntil, has expired, or has an owner that is not running with a recent
            // heartbeat. Otherwise no row is returned and the result is null.
            var acquired = await connection.QueryFirstOrDefaultAsync<LockStatRecord>(
                new CommandDefinition(sql, p, transaction: tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
            // Null means the upsert left a live lock in place, even though the read above did not
            // report it as blocking. The caller gets NotFound, not LockedByAnother.
            if (acquired == null)
            {
                tx.Commit();
                return LockAcquireResult.NotFound();
            }

            // Increment round (within same transaction)
            var s2 = @"
                    INSERT INTO public.""ProcessRoundStats"" (
                        ""ProcessType"", ""ProcessKey"", ""EntityType"",
                        ""Round"", ""LastAssignedAt"", ""UpdatedAt""
                    )
                    VALUES (
                        @ProcessType, @ProcessKey, @EntityType,
                        1, timezone('utc', now()), timezone('utc', now())
                    )
                    ON CONFLICT (""ProcessKey"", ""EntityType"")
                    DO UPDATE SET
                        ""Round""          = public.""ProcessRoundStats"".""Round"" + 1,
                        ""LastAssignedAt"" = timezone('utc', now()),
                        ""UpdatedAt""      = timezone('utc', now())
                    RETURNING ""Round"";";

            // Creates the round row with Round 1 on a process's first acquisition for this entity
            // type, or adds 1 to it. Because this runs in the same transaction, the lock and the
            // round change are committed together or not at all. The returned round is discarded.
            await connection.ExecuteScalarAsync<int>(
                new CommandDefinition(s2,
                    new { request.ProcessType, ProcessKey = request.ProcessId, request.EntityType },
                    transaction: tx,
                    cancellationToken: cancellationToken)).ConfigureAwait(false);

            // Committing releases the advisory lock only after the lock row and the round are both
            // written.
            tx.Commit();
            return LockAcquireResult.Acquired(acquired);
        }
        catch
        {
            // Rolls back every write made in this call and releases the advisory lock, then
            // rethrows the original exception.
            tx.Rollback();
            throw;
        }
    }

    #endregion

    #region Time-Based Lock Methods

    /// <summary>
    /// Attempts to acquire a time-based lock.
    /// </summary>
    public async Task<TimeBasedLockResult> TryAcquireTimeBasedAsync(
        ISessionContext ctx,
        LockAcquireRequest request,
        CancellationToken cancellationToken = default)
    {
        // Rejects any other kind, because the upsert always writes Kind 1.
        if (request.Kind != LockKind.TimeBased)
            throw new ArgumentException("Kind must be TimeBased", nameof(request));

        // A null or non-positive interval is rejected, because NextAllowedAt is computed as now()
        // plus MinInterval.
        if (request.MinInterval == null || request.MinInterval <= TimeSpan.Zero)
            throw new ArgumentException("MinInterval must be positive", nameof(request));

        // Application-level mutex to serialize concurrent access to the same entity
        var lockKey = LockKeyEnv.GetEntityAdvisoryLockKey(request.EntityType, request.EntityId);

        using var connection = GetConnection(ctx);

        // Start transaction so the lock is held until transaction ends
        using var tx = connection.BeginTransaction();
        try
        {
            // Acquire transactional advisory lock - will wait until available
            await connection.ExecuteAsync(
                new CommandDefinition(
                    "SELECT pg_advisory_xact_lock(@Key);",
                    new { Key = lockKey },
                    transaction: tx,
                    cancellationToken: cancellationToken)).ConfigureAwait(false);

            // UPSERT: creates record if not exists, updates if exists
            var sql = @"
                    INSERT INTO public.""LockStat"" (
                        ""EntityType"", ""EntityId"", ""Aspect"", ""Kind"",
                        ""LastRunAt"", ""MinInterval"", ""NextAllowedAt"",
                        ""AttemptCount"", ""Description"",
                        ""CreatedAt"", ""UpdatedAt""
                    )
                    VALUES (
                        @EntityType, @EntityId, @Aspect, 1,
                        now(), @MinInterval, now() + @MinInterval,
                        0, @Description,
                        now(), now()
                    )
                    ON CONFLICT (""EntityType"", ""EntityId"", ""Aspect"")
                    DO UPDATE SET
                        ""Kind""          = 1,
                        ""LastRunAt""     = now(),
                        ""MinInterval""   = EXCLUDED.""MinInterval"",
                        ""NextAllowedAt"" = now() + EXCLUDED.""MinInterval"",
                        ""Description""   = EXCLUDED.""Description"",
                        ""UpdatedAt""     = now(),
                        ""LockedUntil""   = NULL,
                        ""ReservationId"" = NULL,
                        ""LockOwnerType"" = NULL,
                        ""LockOwnerId""   = NULL,
                        ""LockAcquiredAt"" = NULL
                    WHERE public.""LockStat"".""Kind"" = 0
                       OR public.""LockStat"".""NextAllowedAt"" IS NULL
                       OR public.""LockStat"".""NextAllowedAt"" <= now()
                    RETURNING ""NextAllowedAt"" AT TIME ZONE 'UTC';";

            var p = new
            {
                request.EntityType,
                request.EntityId,
                request.Aspect,
                request.MinInterval,
                request.Description,
            };

            // The conflict update runs only when the row is an ownership row, has no
            // NextAllowedAt, or its NextAllowedAt has passed. An ownership row of any state is
            // turned into a throttle row, and its owner and reservation fields are cleared. A
            // returned value means this call took the slot; null means the interval has not yet
            // elapsed.
            var nextAllowed = await connection.QueryFirstOrDefaultAsync<DateTime?>(
                new CommandDefinition(sql, p, transaction: tx, cancellationToken: cancellationToken)).ConfigureAwait(false);

            // Committed before the read-back, so the read below runs outside the advisory lock and
            // may see a newer value written by another caller.
            tx.Commit();

            // On success NextAllowedAt is now() + MinInterval. Example: a 10-minute interval taken
            // at 12:00 returns 12:10.
            if (nextAllowed.HasValue)
            {
                return new TimeBasedLockResult(
                    Acquired: true,
                    NextAllowedAt: nextAllowed.Value,
                    TimeUntilNextAllowed: null);
            }

            // Read back actual state
            var nextAllowedAfter = await GetNextAllowedAtUtcAsync(connection, request.EntityType, request.EntityId, request.Aspect).ConfigureAwait(false);

            // Example: last run 12:00, interval 10 minutes, call at 12:04. The upsert skips the
            // row, the read-back gives 12:10 and the wait is about 6 minutes. If NextAllowedAt has
            // already passed by the time it is read, or the row is missing, the wait is null.
            TimeSpan? waitDurationAfter = (nextAllowedAfter.HasValue && nextAllowedAfter.Value > DateTime.UtcNow)
                ? nextAllowedAfter.Value - DateTime.UtcNow
                : null;

            return new TimeBasedLockResult(
                Acquired: false,
                NextAllowedAt: nextAllowedAfter,
                TimeUntilNextAllowed: waitDurationAfter);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    #endregion

    #region Batch Operations

    /// <summary>
    /// Renews multiple ownership locks.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, DateTime>> RenewBatchAsync(
        ISessionContext ctx,
        Guid[] reservationIds,
        TimeSpan lockDuration,
        CancellationToken cancellationToken = default)
    {
        // Gives three attempts in total, with back-off delays of 50 ms and then 100 ms. A deadlock
        // on the third attempt is rethrown.
        const int maxRetries = 3;
        int attempt = 0;
        while (attempt < maxRetries)
        {
            try
            {
                // A new connection is opened on each attempt and disposed at the end of it, so a
                // failed attempt leaves nothing open.
                using var connection = GetConnection(ctx);

                // Extends only ownership rows that are still unexpired. An expired lock cannot be
                // renewed and must be acquired again. There is no advisory lock and no explicit
                // transaction, so the update runs as a single statement.
                var sql = @"
                UPDATE public.""LockStat""
                SET
                    ""LockedUntil"" = now() + @LockDuration,
                    ""UpdatedAt""   = now()
                WHERE ""ReservationId"" = ANY(@ReservationIds)
                  AND ""Kind"" = 0
                  AND ""LockedUntil"" > now()
                RETURNING ""ReservationId"", ""LockedUntil"" AT TIME ZONE 'UTC' AS ""LockedUntil"";";

                var p = new
                {
                    ReservationIds = reservationIds,
                    LockDuration = lockDuration
                };

                // Ids that match no row, or whose lock has expired or was taken over, are simply
                // missing from the result. An empty id array returns an empty dictionary.
                var rows = await connection.QueryAsync<RenewedRow>(
                    new CommandDefinition(sql, p, cancellationToken: cancellationToken)).ConfigureAwait(false);
                // The dictionary maps each renewed reservation to its new expiry, read back in
                // UTC. A reservation shared by two rows would make ToDictionary throw.
                return rows.ToDictionary(r => r.ReservationId, r => r.LockedUntil);
            }
            catch (PostgresException ex) when (ex.SqlState == DeadlockSqlState)
            {
                // Trace: attempt 0 fails, waits 50 ms and becomes 1; attempt 1 fails, waits 100 ms
                // and becomes 2; attempt 2 equals maxRetries - 1, so the exception is rethrown.
                // The finally block advances the counter on every pass.
                if (attempt == maxRetries - 1) throw;
                // A cancellation during the delay throws and ends the retries.
                await Task.Delay(50 * (attempt + 1), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                attempt++;
            }
        }
        // The loop ends only by returning or throwing, but C# still requires a final return or
        // throw after it.
        throw new InvalidOperationException("Unreachable");
    }

    /// <summary>
    /// Releases multiple ownership locks in batch.
    /// </summary>
    public async Task ReleaseBatchAsync(
        ISessionContext ctx,
        Guid[] reservationIds,
        CancellationToken cancellationToken = default)
    {
        // There is no advisory lock or transaction, unlike ReleaseAsync; each matching row is
        // cleared by one UPDATE statement.
        using var connection = GetConnection(ctx);

        // Clear lock fields for all records with matching ReservationId
        var sql = @"
                UPDATE public.""LockStat""
                SET
                    ""LockedUntil""    = NULL,
                    ""ReservationId""  = NULL,
                    ""LockOwnerType""  = NULL,
                    ""LockOwnerId""    = NULL,
                    ""LockAcquiredAt"" = NULL,
                    ""UpdatedAt""      = now()
                WHERE ""ReservationId"" = ANY(@ReservationIds)
                  AND ""Kind"" = 0;";

        // Unknown or already cleared ids match nothing and are ignored. Expiry is not checked, so
        // a lapsed lock whose reservation is still stored is cleared as well.
        var p = new { ReservationIds = reservationIds };

        // The affected row count is discarded, so callers cannot tell how many locks were actually
        // released.
        await connection.ExecuteAsync(new CommandDefinition(sql, p, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    #endregion

    #region Release Methods

    /// <summary>
    /// Releases an ownership lock held under the given reservation.
    /// </summary>
    /// <remarks>
    /// This method clears the lock reservation fields but keeps the record in the system.
    /// </remarks>
    public async Task<LockReleaseResult> ReleaseAsync(
        ISessionContext ctx,
        LockReleaseRequest request,
        CancellationToken cancellationToken = default)
    {
        // The advisory lock is taken inside the try, so a failure while waiting for it also rolls
        // back.
        using var connection = GetConnection(ctx);

        // Start transaction so the lock is held until transaction ends
        using var tx = connection.BeginTransaction();
        try
        {
            // Application-level mutex to serialize concurrent access to the same entity
            var lockKey = LockKeyEnv.GetEntityAdvisoryLockKey(request.EntityType, request.EntityId);

            // Acquire transactional advisory lock - will wait until available
            await connection.ExecuteAsync(
                new CommandDefinition(
                    "SELECT pg_advisory_xact_lock(@Key);",
                    new { Key = lockKey },
                    transaction: tx,
                    cancellationToken: cancellationToken)).ConfigureAwait(false);

            // Matches only an ownership row that still holds this exact reservation. LockedUntil
            // is not compared with now(), so a lock that has expired but was not taken over is
            // still released here. The row itself stays in place for later acquisitions.
            var sql = @"
                    UPDATE public.""LockStat""
                    SET 
                        ""LockedUntil""    = NULL,
                        ""ReservationId""  = NULL,
                        ""LockOwnerType""  = NULL,
                        ""LockOwnerId""    = NULL,
                        ""LockAcquiredAt"" = NULL,
                        ""UpdatedAt""      = now()
                    WHERE ""EntityType"" = @EntityType
                      AND ""EntityId"" = @EntityId
                      AND ""Aspect"" = @Aspect
                      AND ""Kind"" = 0
                      AND ""ReservationId"" = @ReservationId
                      AND ""LockedUntil"" IS NOT NULL
                    RETURNING ""EntityType"";";

            var p = new
            {
                request.EntityType,
                request.EntityId,
                request.Aspect,
                request.ReservationId
            };

            // The scalar is the EntityType of the matched row, or null when no row matched; only
            // whether it is null is used.
            var rows = await connection.ExecuteScalarAsync<int?>(
                new CommandDefinition(sql, p, transaction: tx, cancellationToken: cancellationToken)).ConfigureAwait(false);

            // Committed before the diagnostic read below, so that read sees the state after this
            // call and is not serialised with other callers.
            tx.Commit();

            // Nothing was cleared, so the current row is read to tell the caller why.
            if (rows == null)
            {
                // Determine why it didn't match
                var current = await GetInternalAsync(connection, request.EntityType, request.EntityId, request.Aspect).ConfigureAwait(false);

                // There is no row, or its lock fields are already empty. For example, a time-based
                // row, or an ownership row that was released earlier, counts as already released.
                if (current == null || current.LockedUntil == null)
                    return new LockReleaseResult(LockReleaseOutcome.AlreadyReleased);

                // A lock is still recorded under a different reservation, for example after
                // another process took over the expired lock.
                return new LockReleaseResult(LockReleaseOutcome.NotOwned);
            }

            return new LockReleaseResult(LockReleaseOutcome.Released);
        }
        catch
        {
            // Release lock on exception
            tx.Rollback();
            throw;
        }
    }

    #endregion

    #region Additional methods

    /// <summary>
    /// Records how many locks a process currently holds for an entity type, in the same
    /// ProcessRoundStats row that acquisition uses for rounds.
    /// </summary>
    public async Task UpdateCurrentLockCountAsync(
        ISessionContext ctx,
        ProcessType processType,
        Guid processId,
        int entityType,
        int currentCount,
        CancellationToken cancellationToken = default)
    {
        using var connection = GetConnection(ctx);
        // A new row starts at Round 0, so a process that only reports counts stays at the lowest
        // round until its first acquisition. On conflict only the count and the timestamps change,
        // and the existing Round is kept.
        var sql = @"
                INSERT INTO public.""ProcessRoundStats"" (
                    ""ProcessType"", ""ProcessKey"", ""EntityType"",
                    ""Round"", ""CurrentLockCount"", ""CurrentLockCountUpdatedAt"",
                    ""LastAssignedAt"", ""UpdatedAt""
                )
                VALUES (
                    @ProcessType, @ProcessId, @EntityType,
                    0, @CurrentCount, timezone('utc', now()),
                    timezone('utc', now()), timezone('utc', now())
                )
                ON CONFLICT (""ProcessKey"", ""EntityType"")
                DO UPDATE SET
                    ""CurrentLockCount""          = @CurrentCount,
                    ""CurrentLockCountUpdatedAt"" = timezone('utc', now()),
                    ""UpdatedAt""                 = timezone('utc', now());";

        // ProcessType is passed as its integer value to match the database column.
        var p = new
        {
            ProcessType = (int)processType,
            ProcessId = processId,
            EntityType = entityType,
            CurrentCount = currentCount
        };

        await connection.ExecuteAsync(new CommandDefinition(sql, p, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Returns null both when the row does not exist and when its NextAllowedAt is empty. It runs
    /// without a transaction.
    /// </summary>
    private static Task<DateTime?> GetNextAllowedAtUtcAsync(IDbConnection connection, int entityType, string entityId, string aspect)
    {
        const string sql = @"
                SELECT ls.""NextAllowedAt"" AT TIME ZONE 'UTC'
                FROM public.""LockStat"" ls
                WHERE ls.""EntityType"" = @entityType
                  AND ls.""EntityId"" = @entityId
                  AND ls.""Aspect"" = @aspect;";

        return connection.QueryFirstOrDefaultAsync<DateTime?>(sql, new { entityType, entityId, aspect });
    }

    /// <summary>
    /// Gets LockStat information.
    /// </summary>
    private static async Task<LockStatRecord?> GetInternalAsync(
        IDbConnection connection,
        int entityType,
        string entityId,
        string aspect)
    {
        // IsOwnerAlive is true when the owner's registry entry has Status below 2 and a heartbeat
        // from the last 20 seconds. It is false when LockOwnerId is null, because no registry key
        // matches.
        var sql = @"
                SELECT 
                    ls.""EntityType"",
                    ls.""EntityId"",
                    ls.""Aspect"",
                    ls.""Kind"",
                    ls.""LockedUntil"" AT TIME ZONE 'UTC' AS ""LockedUntil"",
                    ls.""ReservationId"",
                    ls.""LockOwnerType"",
                    ls.""LockOwnerId"",
                    ls.""LockAcquiredAt"" AT TIME ZONE 'UTC' AS ""LockAcquiredAt"",
                    EXISTS (
                        SELECT 1
                        FROM public.""ProcessRegistry"" pr
                        WHERE pr.""Key"" = ls.""LockOwnerId""
                          AND pr.""Status"" < 2
                          AND pr.""Heartbeat"" > timezone('utc', now()) - interval '20 seconds'
                    ) AS ""IsOwnerAlive"",
                    ls.""LastRunAt"" AT TIME ZONE 'UTC' AS ""LastRunAt"",
                    ls.""MinInterval"",
                    ls.""NextAllowedAt"" AT TIME ZONE 'UTC' AS ""NextAllowedAt"",
                    ls.""Description""
                FROM public.""LockStat"" ls
                WHERE ls.""EntityType"" = @entityType
                  AND ls.""EntityId"" = @entityId
                  AND ls.""Aspect"" = @aspect;";

        var p = new { entityType, entityId, aspect };

        // Returns null when no row exists for this entity type, id and aspect.
        return await connection.QueryFirstOrDefaultAsync<LockStatRecord>(sql, p).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets round information.
    /// </summary>
    private static async Task<(int ourRound, int minRound)> GetRoundsInternalAsync(
        IDbConnection connection,
        Guid processKey,
        int entityType)
    {
        // OurRound is 0 when the process has no row for this entity type. MinRound is the lowest
        // round among processes with Status 1 and a heartbeat from the last 20 seconds, and the
        // caller is counted when it is one of them. If none qualify, MinRound is 0, so a process
        // whose round is above RoundAllowance is refused until another live process records a
        // round.
        var sql = @"
                SELECT
                    COALESCE(
                        (SELECT ""Round""
                         FROM public.""ProcessRoundStats""
                         WHERE ""ProcessKey"" = @ProcessKey
                           AND ""EntityType"" = @EntityType),
                        0) AS ""OurRound"",
                    COALESCE(
                        (SELECT MIN(prs.""Round"")
                         FROM public.""ProcessRoundStats"" prs
                         WHERE prs.""EntityType"" = @EntityType
                           AND EXISTS (
                               SELECT 1
                               FROM public.""ProcessRegistry"" pr
                               WHERE pr.""Key"" = prs.""ProcessKey""
                                 AND pr.""Status"" = 1
                                 AND pr.""Heartbeat"" > timezone('utc', now()) - interval '20 seconds'
                           )),
                        0) AS ""MinRound"";";

        // The SELECT has no FROM clause, so it always yields exactly one row and QueryFirstAsync
        // does not fail on an empty result.
        var result = await connection.QueryFirstAsync<dynamic>(
            sql, new { ProcessKey = processKey, EntityType = entityType })
            .ConfigureAwait(false);
        // The dynamic values are cast to int, which assumes the Round column maps to a 32-bit
        // integer.
        return ((int)result.OurRound, (int)result.MinRound);
    }

    #endregion
}

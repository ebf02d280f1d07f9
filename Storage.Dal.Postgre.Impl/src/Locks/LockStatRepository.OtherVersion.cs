/*
 * Manages exclusive, time-limited locks on entities, stored as PostgreSQL rows in LockStat, and
 * keeps a per-process round counter in ProcessRoundStats so processes take turns. Each public
 * method opens one transaction and first takes a transaction-scoped advisory lock derived from
 * entity type and id. This makes acquire and release calls on the same entity run one at a time
 * until commit or rollback. Acquire reads the current row and owner liveness from ProcessRegistry
 * heartbeats, checks rounds, then upserts the row and bumps the caller's round. Release clears the
 * row only when the reservation id matches.
 */
using System.Data;
using Storage.Server.Dal;
using Storage.Server.Dal.Locks;
using Storage.Server.Dal.Locks.Entities;
using Dapper;

namespace Storage.Dal.Postgre.Impl.Locks;

public sealed class LockStatRepository
    : RepositoryBase, ILockStatRepository
{
    public LockStatRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Returns Success when this process already holds a live lock or newly takes one. It returns
    /// AcquiredByAnother, WaitingForRound, or RaceCondition when the guarded upsert writes no row;
    /// exceptions roll back and are rethrown.
    /// </summary>
    public async Task<LockAcquireResult> TryAcquireAsync(
        ISessionContext ctx,
        LockAcquireRequest request,
        CancellationToken cancellationToken = default)
    {
        // pg_advisory_xact_lock blocks until no other transaction holds the same key, and
        // PostgreSQL frees it at commit or rollback, which is why every early return below commits
        // first.
        const string advisoryLockSql = "SELECT pg_advisory_xact_lock(@Key);";
        long advisoryKey = LockKeyEnv.GetEntityAdvisoryLockKey(
            request.EntityType, request.EntityId);

        using var connection = GetConnection(ctx);
        using var tx = connection.BeginTransaction();

        try
        {
            await connection.ExecuteAsync(new CommandDefinition(advisoryLockSql, new { Key = advisoryKey }, tx,
                cancellationToken: cancellationToken)).ConfigureAwait(false);

            var existing = await GetInternalAsync(
                connection, request.EntityType, request.EntityId).ConfigureAwait(false);

            // A lock counts as held only when its owner is alive and its expiry is still in the
            // future; expired or orphaned rows fall through to the acquire path.
            if (existing is { IsOwnerAlive: true, LockedUntil: not null }
                && existing.LockedUntil.Value > DateTime.UtcNow)
            {
                // Re-acquiring by the current owner returns the stored row as is: the expiry is
                // not extended and the round counter is not bumped.
                if (existing.LockOwnerId != null && Guid.Parse(existing.LockOwnerId) == request.ProcessKey)
                {
                    tx.Commit();
                    return new LockAcquireResult
                    {
                        Outcome = LockAcquireOutcome.Success,
                        Lock    = existing
                    };
                }

                tx.Commit();
                return new LockAcquireResult
                {
                    Outcome = LockAcquireOutcome.AcquiredByAnother,
                    Lock    = existing
                };
            }

            var (ourR, minR) =
                await GetRoundsInternalAsync(connection, request.ProcessKey, request.EntityType)
                    .ConfigureAwait(false);

            // A process may be at most one round ahead of the slowest live process: with minR 3,
            // ourR 4 proceeds but ourR 5 waits. A process with no round row has ourR 0 and never
            // waits here.
            if (ourR > minR + 1)
            {
                tx.Commit();
                return new LockAcquireResult
                {
                    Outcome  = LockAcquireOutcome.WaitingForRound,
                    OurRound = ourR,
                    MinRound = minR
                };
            }

            // The conflict update fires only when the stored lock is null, expired, or its owner
            // has no ProcessRegistry row with the running status and a heartbeat in the last 20
            // seconds; otherwise no row is returned. Each acquisition issues a fresh ReservationId
            // and resets AttemptCount to 0, and IsOwnerAlive is returned as a constant true.
            var acquireSql = """
                INSERT INTO public."LockStat" (
                    "EntityType", "EntityId",
                    "LockedUntil", "ReservationId",
                    "LockOwnerType", "LockOwnerId",
                    "LockAcquiredAt",
                    "AttemptCount", "LastAttempt",
                    "CreatedAt", "UpdatedAt"
                )
                VALUES (
                    @EntityType, @EntityId,
                    timezone('utc', now()) + @LockDuration, @ReservationId,
                    @ProcessType, @ProcessKey::text,
                    timezone('utc', now()),
                    0, timezone('utc', now()),
                    timezone('utc', now()), timezone('utc', now())
                )
                ON CONFLICT ("EntityType", "EntityId")
                DO UPDATE SET
                    "LockedUntil"    = EXCLUDED."LockedUntil",
                    "ReservationId"  = EXCLUDED."ReservationId",
                    "LockOwnerType"  = EXCLUDED."LockOwnerType",
                    "LockOwnerId"    = EXCLUDED."LockOwnerId",
                    "LockAcquiredAt" = EXCLUDED."LockAcquiredAt",
                    "AttemptCount"   = 0,
                    "LastAttempt"    = EXCLUDED."LastAttempt",
                    "UpdatedAt"      = EXCLUDED."UpdatedAt"
                WHERE public."LockStat"."LockedUntil" IS NULL
                   OR public."LockStat"."LockedUntil" < timezone('utc', now())
                   OR NOT EXISTS (
                       SELECT 1
                       FROM public."ProcessRegistry" pr
                       WHERE pr."Key"::text = public."LockStat"."LockOwnerId"
                         AND pr."Status" = @RunningStatus
                         AND pr."Heartbeat" > timezone('utc', now()) - interval '20 seconds'
                   )
                RETURNING 
                    "EntityType", "EntityId",
                    "LockedUntil", "ReservationId",
                    "LockOwnerType", "LockOwnerId",
                    "LockAcquiredAt",
                    true AS "IsOwnerAlive";
                """;

            // ProcessKey is bound as a Guid and cast to text in SQL to match the text LockOwnerId
            // column that the liveness checks compare against.
            var acquired = await connection.QueryFirstOrDefaultAsync<LockStatRecord>(
                acquireSql, new
                {
                    request.EntityType,
                    request.EntityId,
                    request.LockDuration,
                    ReservationId    = Guid.NewGuid(),
                    ProcessType      = request.ProcessType,
                    ProcessKey       = request.ProcessKey,
                    RunningStatus    = 1
                }).ConfigureAwait(false);

            // Null means the existing row still passed as held by a live owner under the upsert's
            // own liveness test, so nothing was written and no round is consumed.
            if (acquired == null)
            {
                tx.Commit();
                return new LockAcquireResult { Outcome = LockAcquireOutcome.RaceCondition };
            }

            // Only a successful acquisition advances the caller's round for this entity type: the
            // first one stores 1, later ones add 1, and the new value is returned.
            var upsertRoundSql = """
                INSERT INTO public."ProcessRoundStats" (
                    "ProcessType", "ProcessKey", "EntityType",
                    "Round", "LastAssignedAt", "UpdatedAt"
                )
                VALUES (
                    @ProcessType, @ProcessKey, @EntityType,
                    1, timezone('utc', now()), timezone('utc', now())
                )
                ON CONFLICT ("ProcessKey", "EntityType")
                DO UPDATE SET
                    "Round"          = public."ProcessRoundStats"."Round" + 1,
                    "LastAssignedAt" = timezone('utc', now()),
                    "UpdatedAt"      = timezone('utc', now())
                RETURNING "Round";
                """;

            var newOurRound = await connection.ExecuteScalarAsync<int>(
                upsertRoundSql, new
                {
                    ProcessType = request.ProcessType,
                    ProcessKey  = request.ProcessKey,
                    EntityType  = request.EntityType
                }, tx).ConfigureAwait(false);

            // The round bump and the lock upsert become visible together, and the advisory lock is
            // released here.
            tx.Commit();

            return new LockAcquireResult
            {
                Outcome  = LockAcquireOutcome.Success,
                Lock     = acquired,
                OurRound = newOurRound
            };
        }
        catch
        {
            // Undoes any partial lock upsert or round bump and frees the advisory lock before the
            // exception propagates.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Reports Success when the matching reservation was cleared. It reports
    /// NotFoundOrAlreadyReleased when there is no active lock, and ReservationMismatch when the
    /// lock is held under a different reservation.
    /// </summary>
    public async Task<LockReleaseResult> ReleaseAsync(
        ISessionContext ctx,
        LockReleaseRequest request,
        CancellationToken cancellationToken = default)
    {
        using var connection = GetConnection(ctx);
        using var tx = connection.BeginTransaction();

        try
        {
            const string advisoryLockSql = "SELECT pg_advisory_xact_lock(@Key);";
            long advisoryKey = LockKeyEnv.GetEntityAdvisoryLockKey(request.EntityType, request.EntityId);

            await connection.ExecuteAsync(new CommandDefinition(advisoryLockSql, new { Key = advisoryKey }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);

            // Matching on ReservationId lets only the holder of the latest reservation clear the
            // lock. An expired but uncleared lock still matches, since only a non-null LockedUntil
            // is required. The row is kept with its lock fields nulled rather than deleted.
            var sql = """
            UPDATE public."LockStat"
            SET 
                "LockedUntil"    = NULL,
                "ReservationId"  = NULL,
                "LockOwnerType"  = NULL,
                "LockOwnerId"    = NULL,
                "LockAcquiredAt" = NULL,
                "UpdatedAt"      = timezone('utc', now())
            WHERE "EntityType" = @EntityType
              AND "EntityId" = @EntityId
              AND "ReservationId" = @ReservationId
              AND "LockedUntil" IS NOT NULL
            RETURNING "EntityType";
            """;

            // RETURNING yields a value only when a row was updated, so null means nothing was
            // released.
            var result = await connection.ExecuteScalarAsync<int?>(
                sql, new
                {
                    request.EntityType,
                    request.EntityId,
                    request.ReservationId
                }, tx).ConfigureAwait(false);

            // Committing here frees the advisory lock, so the follow-up read only classifies the
            // failure and may see state that has changed since.
            tx.Commit();

            if (result != null)
                return new LockReleaseResult { Outcome = LockReleaseOutcome.Success };

            var stat = await GetInternalAsync(connection, request.EntityType, request.EntityId);

            // A missing row or one already cleared counts as released; any row still locked must
            // belong to another reservation.
            if (stat is null or { LockedUntil: null })
                return new LockReleaseResult
                {
                    Outcome = LockReleaseOutcome.NotFoundOrAlreadyReleased
                };

            return new LockReleaseResult
            {
                Outcome = LockReleaseOutcome.ReservationMismatch
            };
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns null when the entity has no LockStat row. IsOwnerAlive is true when a
    /// ProcessRegistry entry whose key, as text, equals LockOwnerId has Status below 2 and a
    /// heartbeat newer than 20 seconds; a null LockOwnerId never matches and gives false.
    /// </summary>
    private static async Task<LockStatRecord?> GetInternalAsync(
        IDbConnection connection, int entityType, string entityId)
    {
        const string sql = """
            SELECT 
                ls."EntityType",
                ls."EntityId",
                ls."LockedUntil",
                ls."ReservationId",
                ls."LockOwnerType",
                ls."LockOwnerId",
                ls."LockAcquiredAt",
                EXISTS (
                    SELECT 1
                    FROM public."ProcessRegistry" pr
                    WHERE pr."Key"::text = ls."LockOwnerId"
                      AND pr."Status" < 2
                      AND pr."Heartbeat" > timezone('utc', now()) - interval '20 seconds'
                ) AS "IsOwnerAlive"
            FROM public."LockStat" ls
            WHERE ls."EntityType" = @EntityType
              AND ls."EntityId" = @EntityId;
            """;

        return await connection.QueryFirstOrDefaultAsync
            <LockStatRecord>(sql, new { EntityType = entityType, EntityId = entityId }).ConfigureAwait(false);
    }

    private static async Task<(int OurRound, int MinRound)> GetRoundsInternalAsync(
        IDbConnection connection,
        Guid processKey,
        int entityType)
    {
        // Both values fall back to 0: OurRound when this process has no row for the entity type,
        // and MinRound when no live process (status 1, heartbeat within 20 seconds) has one.
        // Because the minimum covers only live processes, a dead process's low round cannot hold
        // others back.
        const string sql = """
        SELECT
            COALESCE(
                (SELECT "Round"
                 FROM public."ProcessRoundStats"
                 WHERE "ProcessKey" = @ProcessKey
                   AND "EntityType" = @EntityType),
                0) AS "OurRound",
            COALESCE(
                (SELECT MIN(prs."Round")
                 FROM public."ProcessRoundStats" prs
                 WHERE prs."EntityType" = @EntityType
                   AND EXISTS (
                       SELECT 1
                       FROM public."ProcessRegistry" pr
                       WHERE pr."Key" = prs."ProcessKey"
                         AND pr."Status" = 1
                         AND pr."Heartbeat" > timezone('utc', now()) - interval '20 seconds'
                   )),
                0) AS "MinRound";
        """;

        // The SELECT has no FROM, so it always yields exactly one row; its dynamic columns are
        // cast to int.
        var row = await connection.QueryFirstAsync(
            sql, new { ProcessKey = processKey, EntityType = entityType }).ConfigureAwait(false);

        return ((int)row.OurRound, (int)row.MinRound);
    }
}

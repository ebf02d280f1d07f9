/*
 * Stores and reads federation server rows in PostgreSQL through Dapper. Each call opens its own
 * connection from the base class and disposes it when the call ends. Self rows (IsSelf true) hold
 * this node's own identity, either node-wide with no linked customer or per customer; the other
 * rows describe partners. Deletion and export-scope updates refuse self rows in their WHERE
 * clause. The class also exports a customer subtree and coordinates sync between instances with
 * PostgreSQL session advisory locks in two key spaces: a lock handle keeps its own connection open
 * until disposed, while the holder and wait queries inspect pg_locks from separate connections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Dal.Postgre.Impl.Federation
{
    /// <summary>PostgreSQL implementation of the federation server registry repository.</summary>
    public sealed class FederationServerRepository : RepositoryBase, IFederationServerRepository
    {
        // ── SQL ────────────────────────────────────────────────────────────────

        private const string ColumnList =
            "\"Id\", \"Uid\", \"Name\", \"Endpoint\", \"ServiceKeyThumbprint\", \"LinkedCustomerId\", " +
            "\"ReplicaCustomerId\", \"OAuthClientId\", \"OwnServiceKey\", \"OwnOAuthClientSecret\", \"PollSeconds\", " +
            "\"IsSelf\", \"State\", \"LastContactAt\", \"CreatedAt\", \"ExportScopeJson\", " +
            "\"ExportScopeVersion\", \"ImportScopeVersion\"";

        /// <summary>
        /// These are two distinct first keys for the two-int advisory lock functions, so the sync
        /// lock and the wait request for the same server never share a lock. In pg_locks they
        /// appear as classid.
        /// </summary>
        private const int SyncLockSpace = 0x46454453; // 'FEDS'
        private const int SyncWaitSpace = 0x46454457; // 'FEDW'

        // ── Constructors ───────────────────────────────────────────────────────

        public FederationServerRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

        // ── IFederationServerRepository ────────────────────────────────────────

        /// <inheritdoc />
        public async Task<FederationServerEntity?> GetSelfAsync(
            CancellationToken cancellationToken = default)
        {
            // The node-scoped self row (null LinkedCustomerId) is preferred, then the lowest Id.
            // QuerySingleOrDefault returns null when there is none.
            const string sql = "SELECT " + ColumnList + " FROM public.\"FederationServers\" " +
                               "WHERE \"IsSelf\" = true ORDER BY \"LinkedCustomerId\" NULLS FIRST, \"Id\" LIMIT 1;";
            // LIMIT 1 means QuerySingleOrDefault sees at most one row, so several self rows never
            // make it throw. The connection is disposed when the method returns.
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await cn.QuerySingleOrDefaultAsync<FederationServerEntity>(
                new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<FederationServerEntity?> GetSelfByCustomerAsync(
            int customerId, CancellationToken cancellationToken = default)
        {
            // Only a self row linked to this customer matches. The node-wide self row (null
            // LinkedCustomerId) never matches here, so a customer without its own row gets null
            // rather than a fallback as in GetSelfAsync.
            const string sql = "SELECT " + ColumnList + " FROM public.\"FederationServers\" " +
                               "WHERE \"IsSelf\" = true AND \"LinkedCustomerId\" = :CustomerId LIMIT 1;";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await cn.QuerySingleOrDefaultAsync<FederationServerEntity>(
                new CommandDefinition(sql, new { CustomerId = customerId }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<FederationServerEntity?> GetLegacySelfAsync(
            CancellationToken cancellationToken = default)
        {
            // The node-scoped own identity: a self row no customer owns. Pinned to
            // LinkedCustomerId IS NULL so the query itself excludes every customer's
            // own row.
            const string sql = "SELECT " + ColumnList + " FROM public.\"FederationServers\" " +
                               "WHERE \"IsSelf\" = true AND \"LinkedCustomerId\" IS NULL ORDER BY \"Id\" LIMIT 1;";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Returns null when only customer-linked self rows exist, even though GetSelfAsync
            // would then return one of them.
            return await cn.QuerySingleOrDefaultAsync<FederationServerEntity>(
                new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<System.Guid?> GetCustomerUidAsync(int customerId,
            CancellationToken cancellationToken = default)
        {
            // Reads the Customers table rather than FederationServers. The result is null both
            // when no customer has this Id and when its Uid column is null.
            const string sql = "SELECT \"Uid\" FROM public.\"Customers\" WHERE \"Id\" = :CustomerId LIMIT 1;";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await cn.QuerySingleOrDefaultAsync<System.Guid?>(
                new CommandDefinition(sql, new { CustomerId = customerId }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<FederationServerEntity>> GetActiveAsync(
            CancellationToken cancellationToken = default)
        {
            // Partners only: self rows are excluded, and only rows whose stored State is 0 are
            // kept. State is written as the short value of FederationServerState, so this is the
            // enum member whose underlying value is 0.
            const string sql = "SELECT " + ColumnList + " FROM public.\"FederationServers\" " +
                               "WHERE \"IsSelf\" = false AND \"State\" = 0 ORDER BY \"Id\";";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            var rows = await cn.QueryAsync<FederationServerEntity>(
                new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
            // Copying into a List gives callers an IReadOnlyList. No matching rows yields an empty
            // list, not null.
            return new List<FederationServerEntity>(rows);
        }

        /// <inheritdoc />
        public async Task<FederationServerEntity?> GetByIdAsync(
            long id, CancellationToken cancellationToken = default)
        {
            // Looks up any row by Id, self rows included.
            const string sql = "SELECT " + ColumnList + " FROM public.\"FederationServers\" WHERE \"Id\" = :Id LIMIT 1;";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await cn.QuerySingleOrDefaultAsync<FederationServerEntity>(
                new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<FederationServerEntity?> GetByUidAsync(
            Guid uid, CancellationToken cancellationToken = default)
        {
            // Looks up by Uid, self rows included. LIMIT 1 keeps a duplicated Uid from making
            // QuerySingleOrDefault throw.
            const string sql = "SELECT " + ColumnList + " FROM public.\"FederationServers\" WHERE \"Uid\" = :Uid LIMIT 1;";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await cn.QuerySingleOrDefaultAsync<FederationServerEntity>(
                new CommandDefinition(sql, new { Uid = uid }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<long> InsertAsync(FederationServerEntity server,
            CancellationToken cancellationToken = default)
        {
            // Id, CreatedAt, ExportScopeJson and both scope versions are not in the column list.
            // The table's own defaults fill them, so any values set on the entity for these are
            // ignored.
            ArgumentNullException.ThrowIfNull(server);
            const string sql =
                "INSERT INTO public.\"FederationServers\" " +
                "(\"Uid\", \"Name\", \"Endpoint\", \"ServiceKeyThumbprint\", \"LinkedCustomerId\", " +
                "\"ReplicaCustomerId\", \"OAuthClientId\", \"OwnServiceKey\", \"OwnOAuthClientSecret\", \"PollSeconds\", " +
                "\"IsSelf\", \"State\", \"LastContactAt\") " +
                "VALUES (:Uid, :Name, :Endpoint, :ServiceKeyThumbprint, :LinkedCustomerId, " +
                ":ReplicaCustomerId, :OAuthClientId, :OwnServiceKey, :OwnOAuthClientSecret, :PollSeconds, :IsSelf, :State, " +
                ":LastContactAt) RETURNING \"Id\";";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // RETURNING Id makes the insert yield the generated key, which ExecuteScalar reads as
            // the long result. State is sent as short, matching the cast used by the other State
            // writes.
            return await cn.ExecuteScalarAsync<long>(new CommandDefinition(sql, new
            {
                server.Uid, server.Name, server.Endpoint, server.ServiceKeyThumbprint,
                server.LinkedCustomerId, server.ReplicaCustomerId, server.OAuthClientId, server.OwnServiceKey,
                server.OwnOAuthClientSecret, server.PollSeconds, server.IsSelf, State = (short)server.State,
                server.LastContactAt
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task UpdateStateAsync(long id, FederationServerState state,
            DateTime? lastContactAt, CancellationToken cancellationToken = default)
        {
            // LastContactAt is only advanced when a value is supplied — an error response
            // must not erase the time of the last in-contract exchange.
            const string sql = "UPDATE public.\"FederationServers\" SET \"State\" = :State, " +
                               "\"LastContactAt\" = COALESCE(:LastContactAt, \"LastContactAt\") WHERE \"Id\" = :Id;";
            // An unknown Id updates zero rows and raises no error. With lastContactAt null the
            // stored contact time stays as it was, while State still changes.
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await cn.ExecuteAsync(new CommandDefinition(sql,
                new { Id = id, State = (short)state, LastContactAt = lastContactAt },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<FederationServerEntity>> GetAllAsync(
            CancellationToken cancellationToken = default)
        {
            // Returns every row, self and partner, in Id order; an empty table gives an empty
            // list.
            const string sql = "SELECT " + ColumnList + " FROM public.\"FederationServers\" ORDER BY \"Id\";";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            var rows = await cn.QueryAsync<FederationServerEntity>(
                new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
            return new List<FederationServerEntity>(rows);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<FederationServerEntity>> GetByCustomerAsync(
            int customerId, CancellationToken cancellationToken = default)
        {
            // Partners linked to the customer. The customer's own self row is excluded because
            // IsSelf must be false.
            const string sql = "SELECT " + ColumnList + " FROM public.\"FederationServers\" " +
                               "WHERE \"IsSelf\" = false AND \"LinkedCustomerId\" = :CustomerId ORDER BY \"Id\";";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            var rows = await cn.QueryAsync<FederationServerEntity>(
                new CommandDefinition(sql, new { CustomerId = customerId }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
            return new List<FederationServerEntity>(rows);
        }

        /// <inheritdoc />
        /// <remarks>
        /// The own key, own secret, poll interval and self flag are left untouched.
        /// </remarks>
        public async Task UpdateAsync(FederationServerEntity server,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(server);

            // Uid, LastContactAt, CreatedAt and the scope columns are not written either. The row
            // is found by Id alone, so a self row can be changed here, and an unknown Id changes
            // nothing without an error.
            const string sql =
                "UPDATE public.\"FederationServers\" " +
                "SET \"Name\" = :Name, \"Endpoint\" = :Endpoint, \"ServiceKeyThumbprint\" = :ServiceKeyThumbprint, " +
                "\"LinkedCustomerId\" = :LinkedCustomerId, \"ReplicaCustomerId\" = :ReplicaCustomerId, " +
                "\"OAuthClientId\" = :OAuthClientId, \"State\" = :State " +
                "WHERE \"Id\" = :Id;";

            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await cn.ExecuteAsync(new CommandDefinition(sql, new
            {
                server.Id, server.Name, server.Endpoint, server.ServiceKeyThumbprint,
                server.LinkedCustomerId, server.ReplicaCustomerId, server.OAuthClientId, State = (short)server.State
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        /// <remarks>
        /// Destructive and irreversible. The self identity (IsSelf) is in the WHERE clause as a guard.
        /// </remarks>
        public async Task DeleteAsync(long id, CancellationToken cancellationToken = default)
        {
            // Because IsSelf = false is required, a self row's Id and an unknown Id both delete
            // zero rows without an error, and the caller cannot tell which happened.
            const string sql = "DELETE FROM public.\"FederationServers\" WHERE \"Id\" = :Id AND \"IsSelf\" = false;";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await cn.ExecuteAsync(new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        /// <remarks>
        /// The scope AND the version advance together in one statement, so a reader never
        /// sees the new scope under the old number.
        /// </remarks>
        public async Task UpdateExportScopeAsync(long id, string? exportScopeJson,
            CancellationToken cancellationToken = default)
        {
            // Self-guarded: a write that would touch an IsSelf row is rejected by the
            // statement itself rather than trusted to the caller.
            const string sql =
                "UPDATE public.\"FederationServers\" SET \"ExportScopeJson\" = :ExportScopeJson, " +
                "\"ExportScopeVersion\" = \"ExportScopeVersion\" + 1 WHERE \"Id\" = :Id AND \"IsSelf\" = false;";
            // The version increments even when exportScopeJson is null, so clearing the scope
            // still moves the number on, for example from 3 to 4. A self or unknown Id updates
            // nothing and raises no error.
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await cn.ExecuteAsync(new CommandDefinition(sql, new { Id = id, ExportScopeJson = exportScopeJson },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        /// <remarks>
        /// Tombstoned, inactive and replicated descendants are excluded.
        /// </remarks>
        public async Task<IReadOnlyList<FederationCustomerNode>> GetOwnCustomerTreeAsync(
            int rootCustomerId, CancellationToken cancellationToken = default)
        {
            // The exported tree is the given customer and its own descendants — never
            // anything above it.
            const string sql =
                "WITH RECURSIVE ret AS (" +
                "SELECT c.\"Id\", c.\"ParentId\", c.\"Title\", c.\"Company\" FROM public.\"Customers\" c " +
                "WHERE c.\"Id\" = :RootId " +
                "UNION ALL " +
                "SELECT c.\"Id\", c.\"ParentId\", c.\"Title\", c.\"Company\" FROM public.\"Customers\" c " +
                "INNER JOIN ret r ON c.\"ParentId\" = r.\"Id\" " +
                "WHERE c.\"Status\" = 1 AND c.\"IsReplicated\" = false AND c.\"IsTombstone\" = false) " +
                // ParentId is nulled for the root even though its real parent exists on this
                // node: the subtree is handed over as a tree of its own, with no link
                // pointing outside of it.
                "SELECT \"Id\", CASE WHEN \"Id\" = :RootId THEN NULL ELSE \"ParentId\" END AS \"ParentId\", " +
                "COALESCE(NULLIF(\"Title\", ''), \"Company\", '') AS \"Title\" FROM ret ORDER BY \"Id\";";
            // The root row is selected without the Status, IsReplicated and IsTombstone filters,
            // so it is returned even when inactive. Those filters apply to descendants only. An
            // excluded child also cuts off its whole subtree, since recursion continues only from
            // rows already in ret. An unknown root yields an empty list. Title falls back to
            // Company when it is empty or null, then to ''.
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            var rows = await cn.QueryAsync<FederationCustomerNode>(
                new CommandDefinition(sql, new { RootId = rootCustomerId }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
            return new List<FederationCustomerNode>(rows);
        }

        // ── Cross-instance advisory locks ──────────────────────────────────────

        /// <inheritdoc />
        public Task<IAsyncDisposable?> TryAcquireSyncLockAsync(long serverId, string? holder,
            CancellationToken cancellationToken = default)
            => TryAcquireAdvisoryAsync(SyncLockSpace, serverId, holder, cancellationToken);

        /// <inheritdoc />
        public Task<IAsyncDisposable?> TryAcquireSyncWaitAsync(long serverId,
            CancellationToken cancellationToken = default)
            => TryAcquireAdvisoryAsync(SyncWaitSpace, serverId, null, cancellationToken);

        /// <inheritdoc />
        public async Task<string?> GetSyncLockHolderAsync(long serverId,
            CancellationToken cancellationToken = default)
        {
            // Reads, from another connection, which session currently holds the sync lock key. A
            // two-int advisory lock appears in pg_locks with the first key as classid, the second
            // as objid, and objsubid 2. The holder is that session's application_name, set when
            // the lock was taken, or 'pid N' when the name is empty.
            const string sql =
                "SELECT COALESCE(NULLIF(a.application_name, ''), 'pid ' || a.pid::text) " +
                "FROM pg_locks l JOIN pg_stat_activity a ON a.pid = l.pid " +
                "WHERE l.locktype = 'advisory' AND l.granted AND l.objsubid = 2 AND " +
                "l.classid::bigint = :Space AND l.objid::bigint = :Key LIMIT 1;";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // objid is an unsigned 32-bit column, so the int key is reinterpreted as unsigned
            // before comparing. Server Id 5 stays 5, while a key of -2 becomes 4294967294. Null
            // comes back when no session holds the lock.
            return await cn.ExecuteScalarAsync<string?>(new CommandDefinition(sql,
                new { Space = (long)SyncLockSpace, Key = (long)unchecked((uint)(int)serverId) },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<bool> IsSyncWaitRequestedAsync(long serverId,
            CancellationToken cancellationToken = default)
        {
            // Any holder of the partner's wait key.
            const string sql =
                "SELECT EXISTS (SELECT 1 FROM pg_locks l WHERE l.locktype = 'advisory' AND l.granted AND " +
                "l.objsubid = 2 AND l.classid::bigint = :Space AND l.objid::bigint = :Key);";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The key is converted as in GetSyncLockHolderAsync. The answer is true whenever any
            // session, this process included, holds the wait key for this server.
            return await cn.ExecuteScalarAsync<bool>(new CommandDefinition(sql,
                new { Space = (long)SyncWaitSpace, Key = (long)unchecked((uint)(int)serverId) },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes a cluster-wide session advisory lock in the given key space for the server.
        /// Returns null when another connection already holds it.
        /// </summary>
        private async Task<IAsyncDisposable?> TryAcquireAdvisoryAsync(int space, long serverId,
            string? holder, CancellationToken cancellationToken)
        {
            // Only the low 32 bits of serverId are kept: 4294967301 becomes 5, so ids that differ
            // by a multiple of 2^32 share one lock.
            var key = unchecked((int)serverId);
            // One dedicated connection for the whole lifetime of the lock: advisory locks are
            // per-session, so the connection is kept by the returned lock and disposed on release.
            var con = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // pg_try_advisory_lock returns false at once instead of waiting, so a busy key
                // gives null without blocking.
                if (!await con.ExecuteScalarAsync<bool>(new CommandDefinition(
                        "SELECT pg_try_advisory_lock(:Space, :Key);",
                        new { Space = space, Key = key },
                        cancellationToken: cancellationToken)).ConfigureAwait(false))
                {
                    // The connection is closed here because no lock was taken and no handle will
                    // own it.
                    con.Dispose();
                    return null;
                }

                // Labelling the session lets GetSyncLockHolderAsync report who holds the lock. The
                // final argument false makes the setting last for the session rather than only the
                // transaction. Longer names are cut to their first 63 characters, so a
                // 70-character holder is sent as 63.
                if (!string.IsNullOrEmpty(holder))
                {
                    await con.ExecuteAsync(new CommandDefinition(
                        "SELECT set_config('application_name', :Name, false);",
                        new { Name = holder.Length > 63 ? holder[..63] : holder },
                        cancellationToken: cancellationToken)).ConfigureAwait(false);
                }

                // From here the SyncLock owns the connection. The caller must dispose it to
                // unlock; until then the lock stays held for as long as the connection stays open.
                return new SyncLock(con, space, key);
            }
            catch
            {
                // Any failure, including cancellation, disposes the connection before rethrowing,
                // so no connection is left behind when no handle is returned.
                con.Dispose();
                throw;
            }
        }

        /// <inheritdoc />
        public async Task SetImportScopeVersionAsync(long id, long version,
            CancellationToken cancellationToken = default)
        {
            // The given version is stored as is, not incremented. There is no IsSelf guard and no
            // check that it is higher than the stored value, and an unknown Id changes nothing.
            const string sql = "UPDATE public.\"FederationServers\" SET \"ImportScopeVersion\" = :Version " +
                               "WHERE \"Id\" = :Id;";
            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await cn.ExecuteAsync(new CommandDefinition(sql, new { Id = id, Version = version },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task UpsertSelfAsync(FederationServerEntity self,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(self);

            // Only an UPDATE by Id runs: if no row has self.Id, nothing is inserted and no error
            // is raised. IsSelf is not checked, so whichever row has that Id receives these
            // values.
            const string sql =
                "UPDATE public.\"FederationServers\" SET \"Name\" = :Name, \"OwnServiceKey\" = :OwnServiceKey, " +
                "\"OwnOAuthClientSecret\" = :OwnOAuthClientSecret, " +
                "\"PollSeconds\" = :PollSeconds WHERE \"Id\" = :Id;";

            using var cn = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await cn.ExecuteAsync(new CommandDefinition(sql, new
            {
                self.Id, self.Name, self.OwnServiceKey, self.OwnOAuthClientSecret, self.PollSeconds
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // Owns the dedicated connection of an advisory lock: releasing the lock disposes the connection.
        private sealed class SyncLock : IAsyncDisposable
        {
            /// <summary>
            /// This is the session that took the lock. pg_advisory_unlock releases only a lock held
            /// by the same session, so the release must run on this connection.
            /// </summary>
            private readonly IDbConnection _connection;
            /// <summary>
            /// Together with _key, this is the same pair passed to pg_try_advisory_lock, so the
            /// unlock targets exactly that lock.
            /// </summary>
            private readonly int _space;
            private readonly int _key;
            /// <summary>
            /// Makes a second DisposeAsync a no-op, so the unlock runs and the connection is
            /// disposed at most once.
            /// </summary>
            private bool _released;

            public SyncLock(IDbConnection connection, int space, int key)
            {
                _connection = connection;
                _space = space;
                _key = key;
            }

            public async ValueTask DisposeAsync()
            {
                if (_released) return;
                _released = true;
                try
                {
                    // CancellationToken.None keeps a cancelled caller token from skipping the
                    // unlock. application_name is reset to '' so the session stops naming the
                    // former holder.
                    await _connection.ExecuteAsync(new CommandDefinition(
                        "SELECT pg_advisory_unlock(:Space, :Key); SELECT set_config('application_name', '', false);",
                        new { Space = _space, Key = _key },
                        cancellationToken: CancellationToken.None)).ConfigureAwait(false);
                }
                catch
                {
                    // A broken connection takes the lock with it.
                }
                finally
                {
                    // The connection is disposed whether or not the unlock succeeded, which ends
                    // this handle's ownership of it.
                    _connection.Dispose();
                }
            }
        }
    }
}

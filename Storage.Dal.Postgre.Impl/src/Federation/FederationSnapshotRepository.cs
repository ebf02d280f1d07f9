/*
 * Reads federation snapshots of users, roles, customers and contacts from PostgreSQL through
 * Dapper, and assigns missing Uids during backfill. Point lookups fetch one row by Uid or by local
 * Id. Manifest reads, counts and full-entity pages filter by a set of customer Ids and skip
 * replicated rows. ResolveTable maps the numeric entity type to a table name and a scope clause
 * that the generic methods splice into their SQL, while the per-type full-page methods write the
 * same clauses inline. Paged reads use keyset paging: the caller passes the last Id seen and gets
 * up to limit rows ordered by Id. Each method opens its own connection and disposes it when the
 * method ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Dal.Postgre.Impl.Federation
{
    /// <summary>
    /// PostgreSQL implementation of the federation snapshot repository.
    /// Uses raw SQL for all query paths; each query selects only the columns the snapshot types map.
    /// </summary>
    public sealed class FederationSnapshotRepository : RepositoryBase, IFederationSnapshotRepository
    {
        /// <summary>
        /// Binds the base repository to the storage server connection, which every method obtains
        /// through GetConnectionAsync.
        /// </summary>
        public FederationSnapshotRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        // ---- Point lookups --------------------------------------------------

        public async Task<FederatedUserSnapshot> GetUserSnapshotByUidAsync(Guid uid, CancellationToken cancellationToken = default)
        {
            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The three LEFT JOINs keep the user row when its customer, contact or avatar is
            // absent, and the matching columns then come back NULL. AvatarKey joins the avatar Id
            // and FileSize with a colon and treats a NULL size as 0. Id 42 with size 1024 gives
            // "42:1024", Id 42 with a NULL size gives "42:0", and no avatar row gives NULL.
            const string sql =
                "SELECT u.\"Uid\", u.\"HomeServerId\", u.\"FedVersion\", u.\"Login\", u.\"Name\", " +
                "       u.\"Type\", u.\"Status\", u.\"CustomerId\", u.\"IsTombstone\", " +
                "       cu.\"Uid\" AS \"CustomerUid\", " +
                "       ct.\"Uid\" AS \"ContactUid\", ct.\"Login\" AS \"ContactLogin\", " +
                "       ct.\"Email\" AS \"ContactEmail\", " +
                "       CASE WHEN av.\"Id\" IS NULL THEN NULL ELSE av.\"Id\"::text || ':' || COALESCE(av.\"FileSize\", 0)::text END AS \"AvatarKey\" " +
                "  FROM public.\"Users\" u " +
                "  LEFT JOIN public.\"Customers\" cu ON cu.\"Id\" = u.\"CustomerId\" " +
                "  LEFT JOIN public.\"Contacts\"  ct ON ct.\"Id\" = u.\"ContactId\" " +
                "  LEFT JOIN public.\"ChatAvatars\" av ON av.\"Id\" = u.\"PhotoId\" " +
                " WHERE u.\"Uid\" = :Uid LIMIT 1;";

            // Returns null when no user has this Uid. LIMIT 1 keeps QuerySingleOrDefaultAsync from
            // throwing on a second row. Replicated and tombstoned rows are returned too, and
            // IsTombstone tells them apart.
            return await connection.QuerySingleOrDefaultAsync<FederatedUserSnapshot>(
                new CommandDefinition(sql, new { Uid = uid }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        public async Task<FederatedRoleSnapshot> GetRoleSnapshotByUidAsync(Guid uid, CancellationToken cancellationToken = default)
        {
            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The correlated subquery turns the internal CustomerId into the customer's Uid. It
            // yields NULL when no customer row matches.
            const string sql =
                "SELECT r.\"Uid\", r.\"HomeServerId\", r.\"FedVersion\", " +
                "       r.\"Name\", r.\"Type\", r.\"CustomerId\", r.\"Email\", r.\"ExternalId\", r.\"Origin\", " +
                "       r.\"IsTombstone\", " +
                "       (SELECT c.\"Uid\" FROM public.\"Customers\" c WHERE c.\"Id\" = r.\"CustomerId\") AS \"CustomerUid\" " +
                "  FROM public.\"Roles\" r WHERE r.\"Uid\" = :Uid LIMIT 1;";

            return await connection.QuerySingleOrDefaultAsync<FederatedRoleSnapshot>(
                new CommandDefinition(sql, new { Uid = uid }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        public async Task<FederatedUserSnapshot> GetUserSnapshotByLocalIdAsync(long id, CancellationToken cancellationToken = default)
        {
            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Looks the user up by internal Id with no joins. CustomerUid, ContactUid,
            // ContactLogin, ContactEmail and AvatarKey are therefore not filled by this query.
            const string sql =
                "SELECT \"Uid\", \"HomeServerId\", \"FedVersion\", \"Login\", \"Name\", \"Type\", \"Status\", \"CustomerId\", \"IsTombstone\" " +
                "  FROM public.\"Users\" WHERE \"Id\" = :Id LIMIT 1;";

            return await connection.QuerySingleOrDefaultAsync<FederatedUserSnapshot>(
                new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        public async Task<long?> GetLocalUserIdByUidAsync(Guid uid, CancellationToken cancellationToken = default)
        {
            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            const string sql = "SELECT \"Id\" FROM public.\"Users\" WHERE \"Uid\" = :Uid LIMIT 1;";
            // The nullable result type gives null when no user carries this Uid, instead of 0.
            return await connection.QuerySingleOrDefaultAsync<long?>(
                new CommandDefinition(sql, new { Uid = uid }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        public async Task<FederatedCustomerSnapshot> GetCustomerSnapshotByUidAsync(Guid uid, CancellationToken cancellationToken = default)
        {
            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // ParentUid is NULL for a customer whose ParentId is NULL or matches no customer row.
            const string sql =
                "SELECT c.\"Uid\", c.\"HomeServerId\", c.\"FedVersion\", " +
                "       c.\"Status\", c.\"Title\", c.\"Company\", c.\"Description\", c.\"Alias\", c.\"Domain\", c.\"Culture\", " +
                "       c.\"IsTombstone\", " +
                "       (SELECT p.\"Uid\" FROM public.\"Customers\" p WHERE p.\"Id\" = c.\"ParentId\") AS \"ParentUid\" " +
                "  FROM public.\"Customers\" c WHERE c.\"Uid\" = :Uid LIMIT 1;";

            return await connection.QuerySingleOrDefaultAsync<FederatedCustomerSnapshot>(
                new CommandDefinition(sql, new { Uid = uid }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        public async Task<FederatedContactSnapshot> GetContactSnapshotByUidAsync(Guid uid, CancellationToken cancellationToken = default)
        {
            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Returns null when no contact has this Uid, and includes replicated and tombstoned
            // rows.
            const string sql =
                "SELECT \"Uid\", \"HomeServerId\", \"FedVersion\", " +
                "       \"Login\", \"Jid\", \"Type\", \"FullName\", \"Surname\", \"FirstName\", \"MiddleName\", " +
                "       \"Email\", \"PhoneNumber\", \"State\", \"IsTombstone\" " +
                "  FROM public.\"Contacts\" WHERE \"Uid\" = :Uid LIMIT 1;";

            return await connection.QuerySingleOrDefaultAsync<FederatedContactSnapshot>(
                new CommandDefinition(sql, new { Uid = uid }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        // ---- Backfill -------------------------------------------------------

        public async Task<int> MaterializeUidsAsync(short entityType, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default)
        {
            // An unknown entity type or a null or empty id set returns 0 before any connection is
            // opened.
            var target = ResolveTable(entityType);
            if (!target.HasValue || customerIds == null || customerIds.Count == 0)
                return 0;

            // Gives each non-replicated row in scope that still lacks a Uid a fresh random UUID.
            // Only NULL Uids are touched, so a repeat call affects only rows that gained no Uid
            // since. Tombstone state is not filtered here. The interpolated table and clause come
            // only from ResolveTable's fixed strings, and the ids are bound as the :Ids array.
            string sql =
                $"UPDATE public.\"{target.Value.Table}\" SET \"Uid\" = gen_random_uuid() " +
                $"WHERE \"Uid\" IS NULL AND \"IsReplicated\" = false AND {target.Value.IdsClause};";

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Returns the number of rows updated, which is 0 when every in-scope row already has a
            // Uid.
            return await connection.ExecuteAsync(new CommandDefinition(
                sql,
                new { Ids = customerIds.ToArray() },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // ---- Manifest reads -------------------------------------------------

        public async Task<IReadOnlyList<FederationSnapshotIdRow>> ListSubtreeAsync(
            short entityType, IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default)
        {
            var target = ResolveTable(entityType);
            if (!target.HasValue || customerIds == null || customerIds.Count == 0)
                return new List<FederationSnapshotIdRow>(0);
            // A zero or negative limit falls back to 500 rows per page.
            if (limit <= 0) limit = 500;

            // Keyset page: rows with Id greater than afterId, ordered by Id, at most limit of
            // them. With afterId 0 and limit 500, the first call returns the 500 lowest Ids, and
            // the next call passes the last Id returned. Rows without a Uid stay hidden until
            // MaterializeUidsAsync assigns one.
            string sql =
                $"SELECT \"Id\", \"Uid\", \"FedVersion\" FROM public.\"{target.Value.Table}\" " +
                $"WHERE \"IsReplicated\" = false AND \"IsTombstone\" = false AND \"Uid\" IS NOT NULL " +
                $"AND {target.Value.IdsClause} AND \"Id\" > :AfterId ORDER BY \"Id\" LIMIT :Limit;";

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            var rows = await connection.QueryAsync<FederationSnapshotIdRow>(new CommandDefinition(
                sql,
                new { Ids = customerIds.ToArray(), AfterId = afterId, Limit = limit },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
            // Copies the rows into a list so the result meets IReadOnlyList.
            return rows.ToList();
        }

        public async Task<long> CountSubtreeAsync(short entityType, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default)
        {
            var target = ResolveTable(entityType);
            if (!target.HasValue || customerIds == null || customerIds.Count == 0) return 0L;

            // Uses the same filter as ListSubtreeAsync without paging, so it counts the rows that
            // all its pages would yield together.
            string sql =
                $"SELECT COUNT(*) FROM public.\"{target.Value.Table}\" " +
                $"WHERE \"IsReplicated\" = false AND \"IsTombstone\" = false AND \"Uid\" IS NOT NULL " +
                $"AND {target.Value.IdsClause};";

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                sql, new { Ids = customerIds.ToArray() }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        public async Task<long> CountScopeAsync(short entityType, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default)
        {
            var target = ResolveTable(entityType);
            if (!target.HasValue || customerIds == null || customerIds.Count == 0) return 0L;

            // Drops the Uid IS NOT NULL test, so rows still waiting for MaterializeUidsAsync are
            // counted as well.
            string sql =
                $"SELECT COUNT(*) FROM public.\"{target.Value.Table}\" " +
                $"WHERE \"IsReplicated\" = false AND \"IsTombstone\" = false " +
                $"AND {target.Value.IdsClause};";

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                sql, new { Ids = customerIds.ToArray() }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        public async Task<bool> IsInScopeAsync(short entityType, Guid uid, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default)
        {
            var target = ResolveTable(entityType);
            if (!target.HasValue || customerIds == null || customerIds.Count == 0) return false;

            // EXISTS always returns true or false, so an unknown Uid gives false rather than null.
            // IsTombstone is not checked here, so a tombstoned non-replicated row still counts as
            // in scope.
            string sql =
                $"SELECT EXISTS (SELECT 1 FROM public.\"{target.Value.Table}\" " +
                $"WHERE \"Uid\" = :Uid AND \"IsReplicated\" = false AND {target.Value.IdsClause});";

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return await connection.ExecuteScalarAsync<bool>(new CommandDefinition(
                sql, new { Uid = uid, Ids = customerIds.ToArray() }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // ---- Full-entity pages for primary push --------------------------

        public async Task<IReadOnlyList<FederatedUserSnapshot>> ListUsersFullAsync(
            IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default)
        {
            // A null or empty customer set returns an empty list without touching the database.
            if (customerIds == null || customerIds.Count == 0) return new List<FederatedUserSnapshot>(0);
            if (limit <= 0) limit = 500;

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Uses the same projection and joins as GetUserSnapshotByUidAsync plus Id, which the
            // caller needs for the next page's afterId. The scope test matches ResolveTable's User
            // clause.
            const string sql =
                "SELECT u.\"Id\", u.\"Uid\", u.\"HomeServerId\", u.\"FedVersion\", u.\"Login\", u.\"Name\", " +
                "       u.\"Type\", u.\"Status\", u.\"CustomerId\", u.\"IsTombstone\", " +
                "       cu.\"Uid\" AS \"CustomerUid\", " +
                "       ct.\"Uid\" AS \"ContactUid\", ct.\"Login\" AS \"ContactLogin\", ct.\"Email\" AS \"ContactEmail\", " +
                "       CASE WHEN av.\"Id\" IS NULL THEN NULL ELSE av.\"Id\"::text || ':' || COALESCE(av.\"FileSize\", 0)::text END AS \"AvatarKey\" " +
                "  FROM public.\"Users\" u " +
                " LEFT JOIN public.\"Customers\" cu ON cu.\"Id\" = u.\"CustomerId\" " +
                " LEFT JOIN public.\"Contacts\"  ct ON ct.\"Id\" = u.\"ContactId\" " +
                " LEFT JOIN public.\"ChatAvatars\" av ON av.\"Id\" = u.\"PhotoId\" " +
                " WHERE u.\"IsReplicated\" = false AND u.\"IsTombstone\" = false AND u.\"Uid\" IS NOT NULL " +
                "   AND u.\"CustomerId\" = ANY(:Ids) AND u.\"Id\" > :AfterId " +
                " ORDER BY u.\"Id\" LIMIT :Limit;";

            var rows = await connection.QueryAsync<FederatedUserSnapshot>(new CommandDefinition(
                sql, new { Ids = customerIds.ToArray(), AfterId = afterId, Limit = limit },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
            return rows.ToList();
        }

        public async Task<IReadOnlyList<FederatedRoleSnapshot>> ListRolesFullAsync(
            IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default)
        {
            if (customerIds == null || customerIds.Count == 0) return new List<FederatedRoleSnapshot>(0);
            if (limit <= 0) limit = 500;

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Uses the same columns as GetRoleSnapshotByUidAsync plus Id, scoped on CustomerId
            // like ResolveTable's Role clause.
            const string sql =
                "SELECT r.\"Id\", r.\"Uid\", r.\"HomeServerId\", r.\"FedVersion\", " +
                "       r.\"Name\", r.\"Type\", r.\"CustomerId\", r.\"Email\", r.\"ExternalId\", r.\"Origin\", " +
                "       r.\"IsTombstone\", " +
                "       (SELECT c.\"Uid\" FROM public.\"Customers\" c WHERE c.\"Id\" = r.\"CustomerId\") AS \"CustomerUid\" " +
                "  FROM public.\"Roles\" r " +
                " WHERE r.\"IsReplicated\" = false AND r.\"IsTombstone\" = false AND r.\"Uid\" IS NOT NULL " +
                "   AND r.\"CustomerId\" = ANY(:Ids) AND r.\"Id\" > :AfterId " +
                " ORDER BY r.\"Id\" LIMIT :Limit;";

            var rows = await connection.QueryAsync<FederatedRoleSnapshot>(new CommandDefinition(
                sql, new { Ids = customerIds.ToArray(), AfterId = afterId, Limit = limit },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
            return rows.ToList();
        }

        public async Task<IReadOnlyList<FederatedCustomerSnapshot>> ListCustomersFullAsync(
            IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default)
        {
            if (customerIds == null || customerIds.Count == 0) return new List<FederatedCustomerSnapshot>(0);
            if (limit <= 0) limit = 500;

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Filters on the customer's own Id, so only customers named in customerIds are
            // returned. ParentUid is still resolved when the parent lies outside that set.
            const string sql =
                "SELECT c.\"Id\", c.\"Uid\", c.\"HomeServerId\", c.\"FedVersion\", " +
                "       c.\"Status\", c.\"Title\", c.\"Company\", c.\"Description\", c.\"Alias\", c.\"Domain\", c.\"Culture\", " +
                "       c.\"IsTombstone\", " +
                "       (SELECT p.\"Uid\" FROM public.\"Customers\" p WHERE p.\"Id\" = c.\"ParentId\") AS \"ParentUid\" " +
                "  FROM public.\"Customers\" c " +
                " WHERE c.\"IsReplicated\" = false AND c.\"IsTombstone\" = false AND c.\"Uid\" IS NOT NULL " +
                "   AND c.\"Id\" = ANY(:Ids) AND c.\"Id\" > :AfterId " +
                " ORDER BY c.\"Id\" LIMIT :Limit;";

            var rows = await connection.QueryAsync<FederatedCustomerSnapshot>(new CommandDefinition(
                sql, new { Ids = customerIds.ToArray(), AfterId = afterId, Limit = limit },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
            return rows.ToList();
        }

        public async Task<IReadOnlyList<FederatedContactSnapshot>> ListContactsFullAsync(
            IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default)
        {
            if (customerIds == null || customerIds.Count == 0) return new List<FederatedContactSnapshot>(0);
            if (limit <= 0) limit = 500;

            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // A contact is included when a non-replicated user of the given customers references
            // it. The IN subquery lists such a contact once even when several users share it. The
            // users' tombstone state is not checked.
            const string sql =
                "SELECT \"Id\", \"Uid\", \"HomeServerId\", \"FedVersion\", " +
                "       \"Login\", \"Jid\", \"Type\", \"FullName\", \"Surname\", \"FirstName\", \"MiddleName\", " +
                "       \"Email\", \"PhoneNumber\", \"State\", \"IsTombstone\" " +
                "  FROM public.\"Contacts\" " +
                " WHERE \"IsReplicated\" = false AND \"IsTombstone\" = false AND \"Uid\" IS NOT NULL " +
                "   AND \"Id\" IN (SELECT \"ContactId\" FROM public.\"Users\" WHERE \"CustomerId\" = ANY(:Ids) " +
                "                  AND \"IsReplicated\" = false AND \"ContactId\" IS NOT NULL) " +
                "   AND \"Id\" > :AfterId " +
                " ORDER BY \"Id\" LIMIT :Limit;";

            var rows = await connection.QueryAsync<FederatedContactSnapshot>(new CommandDefinition(
                sql, new { Ids = customerIds.ToArray(), AfterId = afterId, Limit = limit },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
            return rows.ToList();
        }

        /// <summary>
        /// Returns the table name and scope clause for each supported entity type. Users and Roles
        /// scope on CustomerId, Customers on their own Id, and Contacts through the users that
        /// reference them. Any other value gives null, and each caller then returns 0, false or an
        /// empty list.
        /// </summary>
        private static (string Table, string IdsClause)? ResolveTable(short entityType)
        {
            switch ((FederationEntityType)entityType)
            {
                case FederationEntityType.User:
                    return new ValueTuple<string, string>("Users", "\"CustomerId\" = ANY(:Ids)");
                case FederationEntityType.Role:
                    return new ValueTuple<string, string>("Roles", "\"CustomerId\" = ANY(:Ids)");
                case FederationEntityType.Customer:
                    return new ValueTuple<string, string>("Customers", "\"Id\" = ANY(:Ids)");
                case FederationEntityType.Contact:
                    return new ValueTuple<string, string>("Contacts",
                        "\"Id\" IN (SELECT \"ContactId\" FROM public.\"Users\" WHERE \"CustomerId\" = ANY(:Ids) " +
                        "AND \"IsReplicated\" = false AND \"ContactId\" IS NOT NULL)");
                default:
                    return null;
            }
        }
    }
}

/*
 * Writes replicas of customers, users, roles and contacts received from a home server into the
 * local Postgres tables through Dapper. Each Apply method upserts one snapshot, or a batch of
 * them, keyed by Uid, flags the row as replicated and stores the home server id and FedVersion. A
 * row that already exists is overwritten only when the incoming version is newer, unless
 * ignoreVersion is set. Users and roles look up their customer, and users their contact, by Uid at
 * write time, so applying customers and contacts first lets those links resolve instead of falling
 * back to the passed ids. The tombstone methods soft-delete rows through the shared ResolveTable
 * mapping. The avatar methods keep a requested key and an applied key per replicated user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Dal.Postgre.Impl.Federation
{
    /// <summary>
    /// Postgres (Dapper) implementation of the federation replica apply store.
    /// </summary>
    public sealed class FederationApplyRepository : RepositoryBase, IFederationApplyRepository
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FederationApplyRepository"/> class.
        /// </summary>
        /// <param name="connectionProvider">The connection provider.</param>
        public FederationApplyRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, Storage.Server.Dal.ConstsRepositories.StorageServerConnection)
        {
        }

        #region IFederationApplyRepository implementation

        /// <inheritdoc />
        public async Task<int?> EnsureFederatedChildCustomerAsync(Guid uid, int parentCustomerId, string title, CancellationToken cancellationToken = default)
        {
            // An empty Uid or a non-positive parent id returns null before any connection is
            // opened, so callers must handle a null result as "no customer".
            if (uid == Guid.Empty || parentCustomerId <= 0)
            {
                return null;
            }

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Two statements run in one command. The INSERT adds a child customer only when no row
            // has this Uid yet, and the trailing SELECT returns the Id whether the row was just
            // created or already existed. FedVersion 0 means any later ApplyCustomerAsync for the
            // same Uid with a positive version passes the version check and overwrites these
            // placeholder values. An existing row is never changed here, even when its ParentId
            // differs from parentCustomerId.
            const string SQL = "INSERT INTO public.\"Customers\" (\"Status\", \"Title\", \"ParentId\", \"IsParentSettings\", \"Uid\", \"IsReplicated\", \"FedVersion\") " +
                "SELECT 1, :Title, :ParentId, false, :Uid, true, 0 " +
                "WHERE NOT EXISTS (SELECT 1 FROM public.\"Customers\" WHERE \"Uid\" = :Uid); " +
                "SELECT \"Id\" FROM public.\"Customers\" WHERE \"Uid\" = :Uid LIMIT 1;";
            // A null or empty title is stored as "Federation". The scalar result is the Id picked
            // by the final SELECT.
            return await connection.ExecuteScalarAsync<int?>(new CommandDefinition(SQL, new { Uid = uid, ParentId = parentCustomerId, Title = string.IsNullOrEmpty(title) ? "Federation" : title }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task ApplyUserAsync(FederatedUserSnapshot snapshot, long homeServerId, int customerId, bool ignoreVersion = false, CancellationToken cancellationToken = default)
        {
            // The null check throws before the reserved-login filter reads snapshot.Login.
            ArgumentNullException.ThrowIfNull(snapshot);

            // Never replicate the platform-reserved accounts, or the ON CONFLICT upsert would take over
            // the local superadmin/admin user and silently revoke its local admin rights.
            if (!string.IsNullOrEmpty(snapshot.Login) && ReservedLogins.Contains(snapshot.Login))
            {
                return;
            }

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The customer is the row whose Uid equals CustomerUid, otherwise the passed
            // customerId; a null CustomerUid never matches, so it falls back. PasswordHash is
            // inserted as an empty string and is absent from the update list, so an existing hash
            // is kept. The contact subquery prefers a Uid match and otherwise takes one row
            // matching by login or e-mail. The NOT EXISTS guard yields no row when a different
            // user, or one without a Uid, already holds the same login case-insensitively; the
            // statement then neither inserts nor updates. ON CONFLICT needs a unique index on Uid
            // limited to non-null values.
            const string SQL = "INSERT INTO public.\"Users\" (\"CustomerId\", \"Status\", \"Login\", \"PasswordHash\", \"Name\", \"Type\", " +
                " \"Uid\", \"HomeServerId\", \"FedVersion\", \"IsReplicated\", \"IsTombstone\", \"ContactId\") " +
                "SELECT COALESCE((SELECT c.\"Id\" FROM public.\"Customers\" c WHERE c.\"Uid\" = :CustomerUid LIMIT 1), :CustomerId), :Status, :Login, '', :Name, :Type, " +
                " :Uid, :HomeServerId, :Version, true, :IsTombstone, " +
                " (SELECT ct.\"Id\" FROM public.\"Contacts\" ct    WHERE ct.\"Uid\" = :ContactUid       OR (:ContactLogin <> '' AND lower(ct.\"Login\") = lower(:ContactLogin))       OR (:ContactEmail <> '' AND ct.\"Email\" IS NOT NULL AND lower(ct.\"Email\") = lower(:ContactEmail))    ORDER BY (CASE WHEN ct.\"Uid\" = :ContactUid THEN 0 ELSE 1 END) LIMIT 1) " +
                "WHERE NOT EXISTS (SELECT 1 FROM public.\"Users\" u  WHERE lower(u.\"Login\") = lower(:Login) AND (u.\"Uid\" IS NULL OR u.\"Uid\" <> :Uid)) " +
                "ON CONFLICT (\"Uid\") WHERE \"Uid\" IS NOT NULL DO UPDATE SET " +
                " \"Status\" = EXCLUDED.\"Status\", \"Login\" = EXCLUDED.\"Login\", \"Name\" = EXCLUDED.\"Name\", " +
                " \"Type\" = EXCLUDED.\"Type\", \"CustomerId\" = EXCLUDED.\"CustomerId\", " +
                " \"HomeServerId\" = EXCLUDED.\"HomeServerId\", \"FedVersion\" = EXCLUDED.\"FedVersion\", " +
                " \"IsReplicated\" = true, \"IsTombstone\" = EXCLUDED.\"IsTombstone\", " +
                " \"ContactId\" = COALESCE(EXCLUDED.\"ContactId\", public.\"Users\".\"ContactId\") " +
                "WHERE :IgnoreVersion OR public.\"Users\".\"FedVersion\" < EXCLUDED.\"FedVersion\";";

            // ContactLogin and ContactEmail are turned from null into empty strings because the
            // SQL disables login and e-mail matching with "<> ''". Example: an existing row at
            // FedVersion 5 is updated by version 6 but left alone by version 5 or 4, unless
            // IgnoreVersion is true.
            await connection.ExecuteAsync(new CommandDefinition(SQL, new
            {
                snapshot.Uid,
                CustomerId = customerId,
                snapshot.Status,
                snapshot.Login,
                snapshot.Name,
                snapshot.Type,
                HomeServerId = homeServerId,
                Version = snapshot.FedVersion,
                snapshot.IsTombstone,
                CustomerUid = snapshot.CustomerUid,
                ContactUid = snapshot.ContactUid,
                ContactLogin = snapshot.ContactLogin ?? string.Empty,
                ContactEmail = snapshot.ContactEmail ?? string.Empty,
                IgnoreVersion = ignoreVersion
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task ApplyRoleAsync(FederatedRoleSnapshot snapshot, long homeServerId, int customerId, bool ignoreVersion = false, CancellationToken cancellationToken = default)
        {
            // Unlike users and contacts, roles have no reserved-name filter and no duplicate
            // guard, so every non-null snapshot reaches the upsert.
            ArgumentNullException.ThrowIfNull(snapshot);

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // A plain VALUES insert, so a role always yields a row unless the Uid conflict update
            // is skipped by the version check. CustomerId resolves from CustomerUid first and
            // falls back to the passed customerId, and the update path applies the resolved value.
            const string SQL = "INSERT INTO public.\"Roles\" (\"Name\", \"CustomerId\", \"Type\", \"Email\", \"ExternalId\", \"Origin\", " +
                " \"Uid\", \"HomeServerId\", \"FedVersion\", \"IsReplicated\", \"IsTombstone\") VALUES (:Name, COALESCE((SELECT c.\"Id\" FROM public.\"Customers\" c WHERE c.\"Uid\" = :CustomerUid LIMIT 1), :CustomerId), :Type, :Email, :ExternalId, :Origin, " +
                " :Uid, :HomeServerId, :Version, true, :IsTombstone) " +
                "ON CONFLICT (\"Uid\") WHERE \"Uid\" IS NOT NULL DO UPDATE SET " +
                " \"Name\" = EXCLUDED.\"Name\", \"CustomerId\" = EXCLUDED.\"CustomerId\", \"Type\" = EXCLUDED.\"Type\", " +
                " \"Email\" = EXCLUDED.\"Email\", \"ExternalId\" = EXCLUDED.\"ExternalId\", \"Origin\" = EXCLUDED.\"Origin\", " +
                " \"HomeServerId\" = EXCLUDED.\"HomeServerId\", \"FedVersion\" = EXCLUDED.\"FedVersion\", " +
                " \"IsReplicated\" = true, \"IsTombstone\" = EXCLUDED.\"IsTombstone\" " +
                "WHERE :IgnoreVersion OR public.\"Roles\".\"FedVersion\" < EXCLUDED.\"FedVersion\";";

            // Parameter names must match the ":Name" placeholders in the SQL. FedVersion is bound
            // as Version because the statement compares it against the stored column of the same
            // name.
            await connection.ExecuteAsync(new CommandDefinition(SQL, new
            {
                snapshot.Name,
                CustomerId = customerId,
                snapshot.Type,
                snapshot.Email,
                snapshot.ExternalId,
                snapshot.Origin,
                snapshot.Uid,
                HomeServerId = homeServerId,
                Version = snapshot.FedVersion,
                snapshot.IsTombstone,
                CustomerUid = snapshot.CustomerUid,
                IgnoreVersion = ignoreVersion
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task ApplyCustomerAsync(FederatedCustomerSnapshot snapshot, long homeServerId, bool ignoreVersion = false, CancellationToken cancellationToken = default, int? defaultParentId = null)
        {
            // defaultParentId is used only when a new row is inserted; it has no effect on the
            // update path.
            ArgumentNullException.ThrowIfNull(snapshot);

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // On insert, ParentId is the customer whose Uid equals ParentUid, otherwise
            // defaultParentId, which may be null. On update, the ParentUid lookup is tried again,
            // but on a miss the existing ParentId is kept rather than replaced by the default.
            // Example: a parent not yet replicated leaves a new child under defaultParentId; a
            // later newer-version apply, once the parent exists, moves it under that parent.
            const string SQL = "INSERT INTO public.\"Customers\" (\"Status\", \"Title\", \"Company\", \"Description\", \"Alias\", \"Domain\", \"Culture\", " +
                " \"Uid\", \"HomeServerId\", \"FedVersion\", \"IsReplicated\", \"IsTombstone\", \"ParentId\") " +
                "VALUES (:Status, :Title, :Company, :Description, :Alias, :Domain, :Culture, " +
                " :Uid, :HomeServerId, :Version, true, :IsTombstone, " +
                " COALESCE((SELECT p.\"Id\" FROM public.\"Customers\" p WHERE p.\"Uid\" = :ParentUid LIMIT 1), :DefaultParentId)) " +
                "ON CONFLICT (\"Uid\") WHERE \"Uid\" IS NOT NULL DO UPDATE SET " +
                " \"Status\" = EXCLUDED.\"Status\", \"Title\" = EXCLUDED.\"Title\", \"Company\" = EXCLUDED.\"Company\", " +
                " \"Description\" = EXCLUDED.\"Description\", \"Alias\" = EXCLUDED.\"Alias\", \"Domain\" = EXCLUDED.\"Domain\", " +
                " \"Culture\" = EXCLUDED.\"Culture\", \"HomeServerId\" = EXCLUDED.\"HomeServerId\", \"FedVersion\" = EXCLUDED.\"FedVersion\", " +
                " \"IsReplicated\" = true, \"IsTombstone\" = EXCLUDED.\"IsTombstone\", " +
                " \"ParentId\" = COALESCE((SELECT p.\"Id\" FROM public.\"Customers\" p WHERE p.\"Uid\" = :ParentUid LIMIT 1), public.\"Customers\".\"ParentId\") " +
                "WHERE :IgnoreVersion OR public.\"Customers\".\"FedVersion\" < EXCLUDED.\"FedVersion\";";

            // ParentUid and DefaultParentId feed both COALESCE expressions. IgnoreVersion lets a
            // resync overwrite rows whose stored version is equal or higher.
            await connection.ExecuteAsync(new CommandDefinition(SQL, new
            {
                snapshot.Status,
                snapshot.Title,
                snapshot.Company,
                snapshot.Description,
                snapshot.Alias,
                snapshot.Domain,
                snapshot.Culture,
                snapshot.Uid,
                HomeServerId = homeServerId,
                Version = snapshot.FedVersion,
                snapshot.IsTombstone,
                ParentUid = snapshot.ParentUid,
                DefaultParentId = defaultParentId,
                IgnoreVersion = ignoreVersion
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task ApplyContactAsync(FederatedContactSnapshot snapshot, long homeServerId, bool ignoreVersion = false, CancellationToken cancellationToken = default)
        {
            // The null check throws before the reserved-login filter reads snapshot.Login.
            ArgumentNullException.ThrowIfNull(snapshot);

            // Never replicate the platform-reserved logins, to keep them out of user/contact name
            // resolution on subscribers.
            if (!string.IsNullOrEmpty(snapshot.Login) && ReservedLogins.Contains(snapshot.Login))
            {
                return;
            }

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The NOT EXISTS guard skips the snapshot when another contact, or one with no Uid,
            // already has the same login case-insensitively or the same non-null e-mail. When the
            // snapshot's Email is null only the login is compared. As with users, a skipped
            // snapshot also leaves an existing row with the same Uid untouched. The conflict
            // update replaces every listed column and keeps the row marked as replicated.
            const string SQL = "INSERT INTO public.\"Contacts\" (\"Login\", \"Jid\", \"Type\", \"FullName\", \"Surname\", \"FirstName\", \"MiddleName\", \"Email\", \"PhoneNumber\", \"State\", " +
                " \"Uid\", \"HomeServerId\", \"FedVersion\", \"IsReplicated\", \"IsTombstone\") " +
                "SELECT :Login, :Jid, :Type, :FullName, :Surname, :FirstName, :MiddleName, :Email, :PhoneNumber, :State, " +
                " :Uid, :HomeServerId, :Version, true, :IsTombstone " +
                "WHERE NOT EXISTS (SELECT 1 FROM public.\"Contacts\" c " +
                " WHERE (lower(c.\"Login\") = lower(:Login) OR (c.\"Email\" IS NOT NULL AND :Email IS NOT NULL AND lower(c.\"Email\") = lower(:Email))) " +
                "   AND (c.\"Uid\" IS NULL OR c.\"Uid\" <> :Uid)) " +
                "ON CONFLICT (\"Uid\") WHERE \"Uid\" IS NOT NULL DO UPDATE SET " +
                " \"Login\" = EXCLUDED.\"Login\", \"Jid\" = EXCLUDED.\"Jid\", \"Type\" = EXCLUDED.\"Type\", \"FullName\" = EXCLUDED.\"FullName\", " +
                " \"Surname\" = EXCLUDED.\"Surname\", \"FirstName\" = EXCLUDED.\"FirstName\", \"MiddleName\" = EXCLUDED.\"MiddleName\", " +
                " \"Email\" = EXCLUDED.\"Email\", \"PhoneNumber\" = EXCLUDED.\"PhoneNumber\", \"State\" = EXCLUDED.\"State\", " +
                " \"HomeServerId\" = EXCLUDED.\"HomeServerId\", \"FedVersion\" = EXCLUDED.\"FedVersion\", " +
                " \"IsReplicated\" = true, \"IsTombstone\" = EXCLUDED.\"IsTombstone\" " +
                "WHERE :IgnoreVersion OR public.\"Contacts\".\"FedVersion\" < EXCLUDED.\"FedVersion\";";

            // No customer binding is passed, since contacts are written without a customer column.
            await connection.ExecuteAsync(new CommandDefinition(SQL, new
            {
                snapshot.Login,
                snapshot.Jid,
                snapshot.Type,
                snapshot.FullName,
                snapshot.Surname,
                snapshot.FirstName,
                snapshot.MiddleName,
                snapshot.Email,
                snapshot.PhoneNumber,
                snapshot.State,
                snapshot.Uid,
                HomeServerId = homeServerId,
                Version = snapshot.FedVersion,
                snapshot.IsTombstone,
                IgnoreVersion = ignoreVersion
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task ApplyUsersAsync(IReadOnlyList<FederatedUserSnapshot> snapshots, long homeServerId, int customerId, bool ignoreVersion = false, CancellationToken cancellationToken = default)
        {
            // A null or empty list returns at once, before the SQL is built or a connection
            // opened.
            if (snapshots == null || snapshots.Count == 0)
            {
                return;
            }

            // Same statement as ApplyUserAsync, run once per row. Changes to either copy must be
            // made to both so that single and batch applies behave alike.
            const string SQL = "INSERT INTO public.\"Users\" (\"CustomerId\", \"Status\", \"Login\", \"PasswordHash\", \"Name\", \"Type\", " +
                " \"Uid\", \"HomeServerId\", \"FedVersion\", \"IsReplicated\", \"IsTombstone\", \"ContactId\") " +
                "SELECT COALESCE((SELECT c.\"Id\" FROM public.\"Customers\" c WHERE c.\"Uid\" = :CustomerUid LIMIT 1), :CustomerId), :Status, :Login, '', :Name, :Type, " +
                " :Uid, :HomeServerId, :Version, true, :IsTombstone, " +
                " (SELECT ct.\"Id\" FROM public.\"Contacts\" ct    WHERE ct.\"Uid\" = :ContactUid       OR (:ContactLogin <> '' AND lower(ct.\"Login\") = lower(:ContactLogin))       OR (:ContactEmail <> '' AND ct.\"Email\" IS NOT NULL AND lower(ct.\"Email\") = lower(:ContactEmail))    ORDER BY (CASE WHEN ct.\"Uid\" = :ContactUid THEN 0 ELSE 1 END) LIMIT 1) " +
                "WHERE NOT EXISTS (SELECT 1 FROM public.\"Users\" u  WHERE lower(u.\"Login\") = lower(:Login) AND (u.\"Uid\" IS NULL OR u.\"Uid\" <> :Uid)) " +
                "ON CONFLICT (\"Uid\") WHERE \"Uid\" IS NOT NULL DO UPDATE SET " +
                " \"Status\" = EXCLUDED.\"Status\", \"Login\" = EXCLUDED.\"Login\", \"Name\" = EXCLUDED.\"Name\", " +
                " \"Type\" = EXCLUDED.\"Type\", \"CustomerId\" = EXCLUDED.\"CustomerId\", " +
                " \"HomeServerId\" = EXCLUDED.\"HomeServerId\", \"FedVersion\" = EXCLUDED.\"FedVersion\", " +
                " \"IsReplicated\" = true, \"IsTombstone\" = EXCLUDED.\"IsTombstone\", " +
                " \"ContactId\" = COALESCE(EXCLUDED.\"ContactId\", public.\"Users\".\"ContactId\") " +
                "WHERE :IgnoreVersion OR public.\"Users\".\"FedVersion\" < EXCLUDED.\"FedVersion\";";

            // Each row object carries the full parameter set, including the shared customerId,
            // homeServerId and ignoreVersion, because Dapper binds a list parameter element by
            // element.
            var rows = new List<object>(snapshots.Count);
            foreach (FederatedUserSnapshot snapshot in snapshots)
            {
                // Null entries and reserved logins are dropped here, matching the single-snapshot
                // filter. The reserved set ignores case, so "Admin" is dropped as well.
                if (snapshot == null || (!string.IsNullOrEmpty(snapshot.Login) && ReservedLogins.Contains(snapshot.Login)))
                {
                    continue;
                }
                rows.Add(new
                {
                    snapshot.Uid,
                    CustomerId = customerId,
                    snapshot.Status,
                    snapshot.Login,
                    snapshot.Name,
                    snapshot.Type,
                    HomeServerId = homeServerId,
                    Version = snapshot.FedVersion,
                    snapshot.IsTombstone,
                    CustomerUid = snapshot.CustomerUid,
                    ContactUid = snapshot.ContactUid,
                    ContactLogin = snapshot.ContactLogin ?? string.Empty,
                    ContactEmail = snapshot.ContactEmail ?? string.Empty,
                    IgnoreVersion = ignoreVersion
                });
            }

            // When every entry was filtered out, for example a list holding only "superadmin", no
            // connection is opened.
            if (rows.Count == 0)
            {
                return;
            }

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            using IDbTransaction tx = connection.BeginTransaction();
            // Passing the list makes Dapper run the statement once per element, all inside tx. An
            // exception skips Commit, and disposing the uncommitted transaction discards every row
            // of the batch.
            await connection.ExecuteAsync(new CommandDefinition(SQL, rows, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
            // Commit must follow the ExecuteAsync await; the using declarations then dispose the
            // transaction and the connection in reverse order.
            tx.Commit();
        }

        /// <inheritdoc />
        public async Task ApplyRolesAsync(IReadOnlyList<FederatedRoleSnapshot> snapshots, long homeServerId, int customerId, bool ignoreVersion = false, CancellationToken cancellationToken = default)
        {
            if (snapshots == null || snapshots.Count == 0)
            {
                return;
            }

            // Same statement as ApplyRoleAsync, kept in step with it so batch and single role
            // applies give the same result.
            const string SQL = "INSERT INTO public.\"Roles\" (\"Name\", \"CustomerId\", \"Type\", \"Email\", \"ExternalId\", \"Origin\", " +
                " \"Uid\", \"HomeServerId\", \"FedVersion\", \"IsReplicated\", \"IsTombstone\") VALUES (:Name, COALESCE((SELECT c.\"Id\" FROM public.\"Customers\" c WHERE c.\"Uid\" = :CustomerUid LIMIT 1), :CustomerId), :Type, :Email, :ExternalId, :Origin, " +
                " :Uid, :HomeServerId, :Version, true, :IsTombstone) " +
                "ON CONFLICT (\"Uid\") WHERE \"Uid\" IS NOT NULL DO UPDATE SET " +
                " \"Name\" = EXCLUDED.\"Name\", \"CustomerId\" = EXCLUDED.\"CustomerId\", \"Type\" = EXCLUDED.\"Type\", " +
                " \"Email\" = EXCLUDED.\"Email\", \"ExternalId\" = EXCLUDED.\"ExternalId\", \"Origin\" = EXCLUDED.\"Origin\", " +
                " \"HomeServerId\" = EXCLUDED.\"HomeServerId\", \"FedVersion\" = EXCLUDED.\"FedVersion\", " +
                " \"IsReplicated\" = true, \"IsTombstone\" = EXCLUDED.\"IsTombstone\" " +
                "WHERE :IgnoreVersion OR public.\"Roles\".\"FedVersion\" < EXCLUDED.\"FedVersion\";";

            // Roles are filtered only for null entries; there is no reserved-name check here.
            var rows = new List<object>(snapshots.Count);
            foreach (FederatedRoleSnapshot snapshot in snapshots)
            {
                if (snapshot == null)
                {
                    continue;
                }
                rows.Add(new
                {
                    snapshot.Name,
                    CustomerId = customerId,
                    snapshot.Type,
                    snapshot.Email,
                    snapshot.ExternalId,
                    snapshot.Origin,
                    snapshot.Uid,
                    HomeServerId = homeServerId,
                    Version = snapshot.FedVersion,
                    snapshot.IsTombstone,
                    CustomerUid = snapshot.CustomerUid,
                    IgnoreVersion = ignoreVersion
                });
            }

            // Skips the connection when the list held only nulls.
            if (rows.Count == 0)
            {
                return;
            }

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            using IDbTransaction tx = connection.BeginTransaction();
            // All role rows share one transaction, so a failure on any row leaves none of the
            // batch applied.
            await connection.ExecuteAsync(new CommandDefinition(SQL, rows, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
            tx.Commit();
        }

        /// <inheritdoc />
        public async Task ApplyCustomersAsync(IReadOnlyList<FederatedCustomerSnapshot> snapshots, long homeServerId, bool ignoreVersion = false, CancellationToken cancellationToken = default, int? defaultParentId = null)
        {
            if (snapshots == null || snapshots.Count == 0)
            {
                return;
            }

            // Same statement as ApplyCustomerAsync. Rows run in list order, so a parent placed
            // before its children in the list is already present when their ParentUid lookups run.
            const string SQL = "INSERT INTO public.\"Customers\" (\"Status\", \"Title\", \"Company\", \"Description\", \"Alias\", \"Domain\", \"Culture\", " +
                " \"Uid\", \"HomeServerId\", \"FedVersion\", \"IsReplicated\", \"IsTombstone\", \"ParentId\") " +
                "VALUES (:Status, :Title, :Company, :Description, :Alias, :Domain, :Culture, " +
                " :Uid, :HomeServerId, :Version, true, :IsTombstone, " +
                " COALESCE((SELECT p.\"Id\" FROM public.\"Customers\" p WHERE p.\"Uid\" = :ParentUid LIMIT 1), :DefaultParentId)) " +
                "ON CONFLICT (\"Uid\") WHERE \"Uid\" IS NOT NULL DO UPDATE SET " +
                " \"Status\" = EXCLUDED.\"Status\", \"Title\" = EXCLUDED.\"Title\", \"Company\" = EXCLUDED.\"Company\", " +
                " \"Description\" = EXCLUDED.\"Description\", \"Alias\" = EXCLUDED.\"Alias\", \"Domain\" = EXCLUDED.\"Domain\", " +
                " \"Culture\" = EXCLUDED.\"Culture\", \"HomeServerId\" = EXCLUDED.\"HomeServerId\", \"FedVersion\" = EXCLUDED.\"FedVersion\", " +
                " \"IsReplicated\" = true, \"IsTombstone\" = EXCLUDED.\"IsTombstone\", " +
                " \"ParentId\" = COALESCE((SELECT p.\"Id\" FROM public.\"Customers\" p WHERE p.\"Uid\" = :ParentUid LIMIT 1), public.\"Customers\".\"ParentId\") " +
                "WHERE :IgnoreVersion OR public.\"Customers\".\"FedVersion\" < EXCLUDED.\"FedVersion\";";

            // Each row repeats DefaultParentId, which only a fresh insert uses.
            var rows = new List<object>(snapshots.Count);
            foreach (FederatedCustomerSnapshot snapshot in snapshots)
            {
                if (snapshot == null)
                {
                    continue;
                }
                // ParentUid is projected under its own name because the SQL placeholder is
                // ":ParentUid".
                rows.Add(new
                {
                    snapshot.Status,
                    snapshot.Title,
                    snapshot.Company,
                    snapshot.Description,
                    snapshot.Alias,
                    snapshot.Domain,
                    snapshot.Culture,
                    snapshot.Uid,
                    HomeServerId = homeServerId,
                    Version = snapshot.FedVersion,
                    snapshot.IsTombstone,
                    snapshot.ParentUid,
                    DefaultParentId = defaultParentId,
                    IgnoreVersion = ignoreVersion
                });
            }

            // Skips the connection when every entry was null.
            if (rows.Count == 0)
            {
                return;
            }

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            using IDbTransaction tx = connection.BeginTransaction();
            // One transaction covers the batch; an error on any customer discards the others too.
            await connection.ExecuteAsync(new CommandDefinition(SQL, rows, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
            tx.Commit();
        }

        /// <inheritdoc />
        public async Task ApplyContactsAsync(IReadOnlyList<FederatedContactSnapshot> snapshots, long homeServerId, bool ignoreVersion = false, CancellationToken cancellationToken = default)
        {
            if (snapshots == null || snapshots.Count == 0)
            {
                return;
            }

            // Same statement as ApplyContactAsync; the duplicate login and e-mail guard is checked
            // per row, so rows already inserted earlier in the same batch count as existing
            // contacts.
            const string SQL = "INSERT INTO public.\"Contacts\" (\"Login\", \"Jid\", \"Type\", \"FullName\", \"Surname\", \"FirstName\", \"MiddleName\", \"Email\", \"PhoneNumber\", \"State\", " +
                " \"Uid\", \"HomeServerId\", \"FedVersion\", \"IsReplicated\", \"IsTombstone\") " +
                "SELECT :Login, :Jid, :Type, :FullName, :Surname, :FirstName, :MiddleName, :Email, :PhoneNumber, :State, " +
                " :Uid, :HomeServerId, :Version, true, :IsTombstone " +
                "WHERE NOT EXISTS (SELECT 1 FROM public.\"Contacts\" c " +
                " WHERE (lower(c.\"Login\") = lower(:Login) OR (c.\"Email\" IS NOT NULL AND :Email IS NOT NULL AND lower(c.\"Email\") = lower(:Email))) " +
                "   AND (c.\"Uid\" IS NULL OR c.\"Uid\" <> :Uid)) " +
                "ON CONFLICT (\"Uid\") WHERE \"Uid\" IS NOT NULL DO UPDATE SET " +
                " \"Login\" = EXCLUDED.\"Login\", \"Jid\" = EXCLUDED.\"Jid\", \"Type\" = EXCLUDED.\"Type\", \"FullName\" = EXCLUDED.\"FullName\", " +
                " \"Surname\" = EXCLUDED.\"Surname\", \"FirstName\" = EXCLUDED.\"FirstName\", \"MiddleName\" = EXCLUDED.\"MiddleName\", " +
                " \"Email\" = EXCLUDED.\"Email\", \"PhoneNumber\" = EXCLUDED.\"PhoneNumber\", \"State\" = EXCLUDED.\"State\", " +
                " \"HomeServerId\" = EXCLUDED.\"HomeServerId\", \"FedVersion\" = EXCLUDED.\"FedVersion\", " +
                " \"IsReplicated\" = true, \"IsTombstone\" = EXCLUDED.\"IsTombstone\" " +
                "WHERE :IgnoreVersion OR public.\"Contacts\".\"FedVersion\" < EXCLUDED.\"FedVersion\";";

            var rows = new List<object>(snapshots.Count);
            foreach (FederatedContactSnapshot snapshot in snapshots)
            {
                // Null entries are skipped rather than raising, unlike the single-snapshot method,
                // which throws.
                if (snapshot == null)
                {
                    continue;
                }
                // Reserved logins are skipped case-insensitively, matching ApplyContactAsync.
                if (!string.IsNullOrEmpty(snapshot.Login) && ReservedLogins.Contains(snapshot.Login))
                {
                    continue;
                }
                rows.Add(new
                {
                    snapshot.Login,
                    snapshot.Jid,
                    snapshot.Type,
                    snapshot.FullName,
                    snapshot.Surname,
                    snapshot.FirstName,
                    snapshot.MiddleName,
                    snapshot.Email,
                    snapshot.PhoneNumber,
                    snapshot.State,
                    snapshot.Uid,
                    HomeServerId = homeServerId,
                    Version = snapshot.FedVersion,
                    snapshot.IsTombstone,
                    IgnoreVersion = ignoreVersion
                });
            }

            // Skips the connection when the filters removed every entry.
            if (rows.Count == 0)
            {
                return;
            }

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            using IDbTransaction tx = connection.BeginTransaction();
            // All contacts are written in one transaction and committed only after every row has
            // run.
            await connection.ExecuteAsync(new CommandDefinition(SQL, rows, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
            tx.Commit();
        }

        /// <inheritdoc />
        public async Task TombstoneAsync(FederationEntityType entityType, Guid uid, long version, CancellationToken cancellationToken = default)
        {
            // The table name comes only from ResolveTable's fixed strings, which is why it can be
            // concatenated into the SQL.
            string table = ResolveTable(entityType);
            // Marks the row deleted and raises its version only when the stored version is
            // strictly lower. Example: a stored version of 7 is tombstoned by version 8 but
            // unchanged by version 7. An unknown Uid updates nothing and raises no error.
            string sql = "UPDATE public.\"" + table + "\" SET \"IsTombstone\" = true, \"FedVersion\" = :Version WHERE \"Uid\" = :Uid AND \"FedVersion\" < :Version;";

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await connection.ExecuteAsync(new CommandDefinition(sql, new { Uid = uid, Version = version }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<FederationReplicaAvatarState>> GetReplicaAvatarStatesAsync(long homeServerId, IReadOnlyCollection<Guid> uids, CancellationToken cancellationToken = default)
        {
            // A null or empty Uid set returns an empty list without querying.
            if (uids == null || uids.Count == 0)
            {
                return new List<FederationReplicaAvatarState>(0);
            }

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Only live replicated users of this home server are returned; tombstoned rows and
            // local users are excluded even when their Uid is in the set.
            const string SQL = "SELECT \"Id\", \"Uid\", \"ContactId\", \"FedAvatarKey\", \"FedAvatarApplied\" " +
                "FROM public.\"Users\" WHERE \"HomeServerId\" = :HomeServerId AND \"IsReplicated\" = true " +
                "AND \"IsTombstone\" = false AND \"Uid\" = ANY(:Uids);";
            // The Uid collection is copied to an array so it binds as a single array parameter for
            // "= ANY". Dapper maps the selected columns onto FederationReplicaAvatarState by name.
            var rows = await connection.QueryAsync<FederationReplicaAvatarState>(new CommandDefinition(SQL, new { HomeServerId = homeServerId, Uids = System.Linq.Enumerable.ToArray(uids) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
            return System.Linq.Enumerable.ToList(rows);
        }

        /// <inheritdoc />
        public async Task<bool> RequestReplicaAvatarAsync(long userId, string avatarKey, CancellationToken cancellationToken = default)
        {
            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // IS DISTINCT FROM treats two nulls as equal, so requesting the key that is already
            // stored changes nothing.
            const string SQL = "UPDATE public.\"Users\" SET \"FedAvatarKey\" = :Key " +
                "WHERE \"Id\" = :Id AND \"IsReplicated\" = true AND \"FedAvatarKey\" IS DISTINCT FROM :Key;";
            // Only replicated users are updated; an Id of a local user affects no row.
            var affected = await connection.ExecuteAsync(new CommandDefinition(SQL, new { Id = userId, Key = avatarKey }, cancellationToken: cancellationToken)).ConfigureAwait(false);
            // True only when the requested key actually changed. Example: stored key "a", request
            // "a" gives false, request "b" gives true.
            return affected > 0;
        }

        /// <inheritdoc />
        public async Task CompleteReplicaAvatarAsync(long userId, string requestedKey, bool success, CancellationToken cancellationToken = default)
        {
            // On success the requested key becomes the applied key. On failure FedAvatarKey is
            // rolled back to the last applied key, but only while it still equals requestedKey, so
            // a newer request made in the meantime is not undone. IS NOT DISTINCT FROM lets a null
            // requested key match a null stored key.
            string sql = success
                ? "UPDATE public.\"Users\" SET \"FedAvatarApplied\" = :Key WHERE \"Id\" = :Id AND \"IsReplicated\" = true;"
                : "UPDATE public.\"Users\" SET \"FedAvatarKey\" = \"FedAvatarApplied\" WHERE \"Id\" = :Id AND \"FedAvatarKey\" IS NOT DISTINCT FROM :Key;";
            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // This call is expected after RequestReplicaAvatarAsync with the key it stored; the
            // failure branch changes nothing when that key no longer matches.
            await connection.ExecuteAsync(new CommandDefinition(sql, new { Id = userId, Key = requestedKey }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<int> TombstoneMissingAsync(FederationEntityType entityType, long homeServerId, IReadOnlyCollection<Guid> keepUids, int? keepCustomerId, CancellationToken cancellationToken = default)
        {
            // Shares ResolveTable with TombstoneAsync, so any entity type without its own case
            // falls through to the Users table.
            string table = ResolveTable(entityType);
            // The Id exclusion is added only for customers with a keepCustomerId, so that customer
            // row is spared even when its Uid is absent from keepUids.
            string extra = entityType == FederationEntityType.Customer && keepCustomerId.HasValue ? "AND \"Id\" <> :KeepCustomerId " : string.Empty;
            // Tombstones every live replicated row of this home server whose Uid is not in the
            // keep set. Unlike TombstoneAsync it does not change FedVersion, so a later apply with
            // a version above the stored one still overwrites the row.
            string sql = "UPDATE public.\"" + table + "\" SET \"IsTombstone\" = true WHERE \"HomeServerId\" = :HomeServerId " +
                "AND \"IsReplicated\" = true AND \"IsTombstone\" = false AND \"Uid\" IS NOT NULL AND NOT (\"Uid\" = ANY(:Uids)) " + extra + ";";

            using IDbConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // A null keepUids becomes an empty array; "= ANY" of an empty array is false, so NOT
            // makes every candidate row match and all of them are tombstoned. KeepCustomerId is
            // bound as 0 when absent; the SQL only references it when the extra clause is present.
            // The result is the number of rows tombstoned.
            return await connection.ExecuteAsync(new CommandDefinition(sql, new { HomeServerId = homeServerId, Uids = System.Linq.Enumerable.ToArray(keepUids ?? System.Array.Empty<Guid>()), KeepCustomerId = keepCustomerId ?? 0 }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        #endregion

        #region Private

        private static string ResolveTable(FederationEntityType entityType)
        {
            // Role, Customer and Contact map to their own tables, and every other value, including
            // users, maps to "Users".
            return entityType switch
            {
                FederationEntityType.Role => "Roles",
                FederationEntityType.Customer => "Customers",
                FederationEntityType.Contact => "Contacts",
                _ => "Users",
            };
        }

        /// <summary>Accounts created locally by the platform that must never be replicated.</summary>
        private static readonly HashSet<string> ReservedLogins = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "superadmin", "admin" };
        #endregion
    }
}

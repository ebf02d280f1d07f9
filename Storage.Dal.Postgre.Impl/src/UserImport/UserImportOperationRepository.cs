/*
 * Persists import operations in the PostgreSQL table UserImportOperations and reads back only
 * those that have not yet expired. It can also report whether an id exists but has expired, and it
 * blanks the stored fingerprint and response columns of expired rows in batches. Get and IsExpired
 * split rows at the same boundary, ExpiresAtUtc against the caller's utcNow, so for one utcNow an
 * existing row is either returned by Get or reported by IsExpired, never both. Each method opens
 * and disposes its own connection from the base class.
 */
using System;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.UserImport;

namespace Storage.Dal.Postgre.Impl.UserImport
{
    /// <summary>
    /// Хранит import-операции в PostgreSQL.
    /// </summary>
    public sealed class UserImportOperationRepository : RepositoryBase, IUserImportOperationRepository
    {
        /// <summary>
        /// Создает репозиторий.
        /// </summary>
        /// <param name="connectionProvider">Провайдер подключений Storage Server.</param>
        public UserImportOperationRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <inheritdoc />
        public UserImportOperation Get(string importId, DateTime utcNow)
        {
            // A row is live only while ExpiresAtUtc is strictly greater than utcNow. When the two
            // are equal, Get finds nothing and IsExpired reports true.
            const string sql = @"
SELECT ""ImportId"",""OwnerUserId"",""CustomerId"",""Mode"",""Fingerprint"",
    ""RequestFingerprint"",""ConfirmResponse"",""PasswordFingerprints"",""CreatedAtUtc"",""ExpiresAtUtc""
FROM public.""UserImportOperations""
WHERE ""ImportId""=:importId AND ""ExpiresAtUtc"">:utcNow";
            using (var db = GetConnection())
            {
                // Yields null both for an unknown id and for an expired one. Callers that need to
                // tell these apart use IsExpired.
                return db.QueryFirstOrDefault<UserImportOperation>(
                    sql,
                    new
                    {
                        importId = importId,
                        utcNow = utcNow
                    });
            }
        }

        /// <inheritdoc />
        public bool IsExpired(string importId, DateTime utcNow)
        {
            // EXISTS always returns exactly one boolean row. The result is therefore false both
            // for unknown ids and for live rows; only an existing, expired row gives true.
            const string sql = @"
SELECT EXISTS (SELECT 1 FROM public.""UserImportOperations""
WHERE ""ImportId""=:importId AND ""ExpiresAtUtc""<=:utcNow)";
            using (var db = GetConnection())
            {
                return db.ExecuteScalar<bool>(
                    sql,
                    new
                    {
                        importId = importId,
                        utcNow = utcNow
                    });
            }
        }

        /// <inheritdoc />
        public int CompactExpired(DateTime utcNow, int batchSize)
        {
            // The filter on a non-empty ConfirmResponse or PasswordFingerprints skips rows that
            // were already blanked, so repeated calls move on to further rows. It takes at most
            // batchSize rows, oldest expiry first. SKIP LOCKED makes concurrent callers take
            // disjoint batches instead of waiting on each other's locks.
            const string sql = @"
WITH expired AS (
    SELECT ""ImportId""
    FROM public.""UserImportOperations""
    WHERE ""ExpiresAtUtc""<=:utcNow AND (""ConfirmResponse""<>'' OR ""PasswordFingerprints""<>'')
    ORDER BY ""ExpiresAtUtc""
    LIMIT :batchSize
    FOR UPDATE SKIP LOCKED
)
UPDATE public.""UserImportOperations"" AS operation
SET ""Fingerprint""='',""RequestFingerprint""='',""ConfirmResponse""='',""PasswordFingerprints""=''
FROM expired
WHERE operation.""ImportId""=expired.""ImportId""";
            using (var db = GetConnection())
            {
                // Returns the number of rows blanked. Zero means no unlocked expired row with
                // content remained at the time of the call.
                return db.Execute(
                    sql,
                    new
                    {
                        utcNow = utcNow,
                        batchSize = batchSize
                    });
            }
        }

        /// <inheritdoc />
        public void Add(UserImportOperation operation)
        {
            // Rejects null before any connection is opened.
            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            using (var db = GetConnection())
            {
                // Dapper binds each :Name placeholder to the same-named property of operation, so
                // the placeholder names must match UserImportOperation's property names.
                db.Execute(@"
INSERT INTO public.""UserImportOperations"" (
    ""ImportId"",""OwnerUserId"",""CustomerId"",""Mode"",""Fingerprint"",""RequestFingerprint"",""ConfirmResponse"",""PasswordFingerprints"",""CreatedAtUtc"",""ExpiresAtUtc"")
VALUES (:ImportId,:OwnerUserId,:CustomerId,:Mode,:Fingerprint,:RequestFingerprint,:ConfirmResponse,:PasswordFingerprints,:CreatedAtUtc,:ExpiresAtUtc)",
                    operation);
            }
        }
    }
}

/*
 * Keeps import operation records in UserImportOperations, each with an expiry time, and opens a
 * fresh connection per call. Get returns only unexpired records, while IsExpired reports true only
 * for a record that exists and has expired, so an unknown id gives null from Get and false from
 * IsExpired. CompactExpired clears the stored fingerprints and confirm response of expired records
 * in batches but keeps the rows.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.UserImport;

namespace Storage.Dal.Postgre.Impl.UserImport
{
	/// <summary>
	/// PostgreSQL-реализация операций импорта.
	/// </summary>
	public sealed class UserImportOperationRepository : RepositoryBase, IUserImportOperationRepository
	{
		/// <summary>
		/// Создаёт репозиторий операций импорта.
		/// </summary>
		/// <param name="connectionProvider">Поставщик подключений PostgreSQL.</param>
		public UserImportOperationRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <inheritdoc />
		public UserImportOperation Get(string importId, DateTime utcNow)
		{
			using var db = GetConnection();
			// Returns null when the id is unknown or ExpiresAtUtc is at or before utcNow.
			return db.QueryFirstOrDefault<UserImportOperation>(
				@"SELECT ""ImportId"",""OwnerUserId"",""CustomerId"",""Mode"",""Fingerprint"",""RequestFingerprint"",""ConfirmResponse"",""CreatedAtUtc"",""ExpiresAtUtc"" FROM public.""UserImportOperations"" WHERE ""ImportId""=:importId AND ""ExpiresAtUtc"">:utcNow",
				new { importId, utcNow });
		}

		/// <inheritdoc />
		public bool IsExpired(string importId, DateTime utcNow)
		{
			using var db = GetConnection();
			// An expiry exactly equal to utcNow counts as expired here, matching the strict
			// greater-than used by Get.
			return db.ExecuteScalar<bool>(
				@"SELECT EXISTS (SELECT 1 FROM public.""UserImportOperations"" WHERE ""ImportId""=:importId AND ""ExpiresAtUtc""<=:utcNow)",
				new { importId, utcNow });
		}

		/// <inheritdoc />
		public int CompactExpired(DateTime utcNow, int batchSize)
		{
			using var db = GetConnection();
			// Takes up to batchSize expired rows that still have a non-empty ConfirmResponse,
			// earliest expiry first, skipping rows locked by other transactions so concurrent runs
			// do not block each other. Cleared rows no longer match, so repeated calls advance
			// until the returned count reaches zero.
			return db.Execute(
				@"WITH expired AS (SELECT ""ImportId"" FROM public.""UserImportOperations"" WHERE ""ExpiresAtUtc""<=:utcNow AND ""ConfirmResponse""<>'' ORDER BY ""ExpiresAtUtc"" LIMIT :batchSize FOR UPDATE SKIP LOCKED) UPDATE public.""UserImportOperations"" AS operation SET ""Fingerprint""='',""RequestFingerprint""='',""ConfirmResponse""='' FROM expired WHERE operation.""ImportId""=expired.""ImportId""",
				new { utcNow, batchSize });
		}

		/// <inheritdoc />
		public void Add(UserImportOperation operation)
		{
			ArgumentNullException.ThrowIfNull(operation);
			using var db = GetConnection();
			// Parameters are bound by name from the operation's properties.
			db.Execute(
				@"INSERT INTO public.""UserImportOperations"" (""ImportId"",""OwnerUserId"",""CustomerId"",""Mode"",""Fingerprint"",""RequestFingerprint"",""ConfirmResponse"",""CreatedAtUtc"",""ExpiresAtUtc"") VALUES (:ImportId,:OwnerUserId,:CustomerId,:Mode,:Fingerprint,:RequestFingerprint,:ConfirmResponse,:CreatedAtUtc,:ExpiresAtUtc)",
				operation);
		}
	}
}

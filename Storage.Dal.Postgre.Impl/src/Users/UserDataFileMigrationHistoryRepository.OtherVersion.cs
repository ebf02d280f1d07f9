/*
 * Records and reads per-document outcomes of a user-data file migration process in the
 * UserDataFileMigrationHistory table, keyed by process id and document id. Upsert writes one
 * outcome per document, SetRolledBack later flags successful rows once they are undone, and the
 * other queries list, count, page and total those rows for one process. Each method opens its own
 * connection through RepositoryBase and disposes it before returning. The small row class at the
 * end carries the two columns that GetError reads.
 */
using System.Data;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;

namespace Storage.Dal.Postgre.Impl.Users;

/// <summary>
/// PostgreSQL repository for user file migration history.
/// </summary>
public sealed class UserDataFileMigrationHistoryRepository
	: RepositoryBase, IUserDataFileMigrationHistoryRepository
{
	public UserDataFileMigrationHistoryRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// Relies on a unique key over (ProcessId, DocumentId). A second call for the same pair
	/// overwrites the outcome, error, target and source columns but leaves IsRolledBack as it was.
	/// </summary>
	public void Upsert(long processId, long documentId, bool isSuccess,
		string errorMessage, int errorCode = 0,
		long? targetDocumentId = null, long? sourceDirectoryId = null)
	{
		const string sql =
			"INSERT INTO public.\"UserDataFileMigrationHistory\" " +
			"(\"ProcessId\",\"DocumentId\",\"IsSuccess\",\"ErrorMessage\",\"ErrorCode\",\"TargetDocumentId\",\"SourceDirectoryId\") " +
			"VALUES (:processId,:documentId,:isSuccess,:errorMessage,:errorCode,:targetDocumentId,:sourceDirectoryId) " +
			"ON CONFLICT (\"ProcessId\",\"DocumentId\") DO UPDATE SET " +
			"\"IsSuccess\" = EXCLUDED.\"IsSuccess\", " +
			"\"ErrorMessage\" = EXCLUDED.\"ErrorMessage\", " +
			"\"ErrorCode\" = EXCLUDED.\"ErrorCode\", " +
			"\"TargetDocumentId\" = EXCLUDED.\"TargetDocumentId\", " +
			"\"SourceDirectoryId\" = EXCLUDED.\"SourceDirectoryId\";";

		using IDbConnection conn = GetConnection();
		conn.Execute(sql, new
		{
			processId, documentId, isSuccess, errorMessage, errorCode,
			targetDocumentId, sourceDirectoryId
		});
	}

	public IEnumerable<UserDataFileMigrationHistoryModel> GetByProcessId(long processId)
	{
		const string sql =
			"SELECT \"ProcessId\",\"DocumentId\",\"IsSuccess\",\"ErrorMessage\",\"ErrorCode\",\"IsRolledBack\",\"TargetDocumentId\",\"SourceDirectoryId\" " +
			"FROM public.\"UserDataFileMigrationHistory\" " +
			"WHERE \"ProcessId\" = :processId";

		using IDbConnection conn = GetConnection();
		// Dapper buffers Query results by default, so the rows are read before the connection is
		// disposed at the end of the method.
		return conn.Query<UserDataFileMigrationHistoryModel>(sql, new { processId }, commandType: CommandType.Text);
	}

	public IEnumerable<long> GetSuccessfulDocumentIds(long processId)
	{
		const string sql =
			"SELECT \"DocumentId\" FROM public.\"UserDataFileMigrationHistory\" " +
			"WHERE \"ProcessId\" = :processId AND \"IsSuccess\" = true";

		using IDbConnection conn = GetConnection();
		return conn.Query<long>(sql, new { processId }, commandType: CommandType.Text);
	}

	public int CountByProcessId(long processId, bool isSuccess)
	{
		const string sql =
			"SELECT COUNT(*) FROM public.\"UserDataFileMigrationHistory\" " +
			"WHERE \"ProcessId\" = :processId AND \"IsSuccess\" = :isSuccess";

		using IDbConnection conn = GetConnection();
		return conn.ExecuteScalar<int>(sql, new { processId, isSuccess }, commandType: CommandType.Text);
	}

	/// <summary>
	/// Returns only successful rows not yet flagged by SetRolledBack, so a rollback that resumes
	/// skips documents already handled.
	/// </summary>
	public IEnumerable<long> GetPendingRollbackDocumentIds(long processId)
	{
		const string sql =
			"SELECT \"DocumentId\" FROM public.\"UserDataFileMigrationHistory\" " +
			"WHERE \"ProcessId\" = :processId AND \"IsSuccess\" = true AND \"IsRolledBack\" = false";

		using IDbConnection conn = GetConnection();
		return conn.Query<long>(sql, new { processId }, commandType: CommandType.Text);
	}

	/// <summary>
	/// Updating a pair that does not exist affects no rows and raises no error.
	/// </summary>
	public void SetRolledBack(long processId, long documentId)
	{
		const string sql =
			"UPDATE public.\"UserDataFileMigrationHistory\" SET \"IsRolledBack\" = true " +
			"WHERE \"ProcessId\" = :processId AND \"DocumentId\" = :documentId";

		using IDbConnection conn = GetConnection();
		conn.Execute(sql, new { processId, documentId }, commandType: CommandType.Text);
	}

	/// <summary>
	/// When there is no failed row the result is (null, 0). With LIMIT 1 and no ORDER BY, the
	/// database decides which failed row supplies the error.
	/// </summary>
	public (string? ErrorMessage, int ErrorCode) GetError(long processId)
	{
		const string sql =
			"SELECT \"ErrorMessage\",\"ErrorCode\" FROM public.\"UserDataFileMigrationHistory\" " +
			"WHERE \"ProcessId\" = :processId AND \"IsSuccess\" = false LIMIT 1";

		using IDbConnection conn = GetConnection();
		var row = conn.QuerySingleOrDefault<UserDataFileMigrationHistoryErrorRow>(sql, new { processId },
			commandType: CommandType.Text);
		return row is null ? (null, 0) : (row.ErrorMessage, row.ErrorCode);
	}

	/// <summary>
	/// Pages rows in DocumentId order, so offset 20 and limit 10 return the 21st to 30th matching
	/// rows. The LEFT JOIN keeps rows whose document has no Documents row, with Name and SizeBytes
	/// null. When onlyErrors is false every row is returned.
	/// </summary>
	public IEnumerable<UserDataFileMigrationHistoryReportItem> GetReport(long processId, bool onlyErrors,
		int offset, int limit)
	{
		const string sql =
			"SELECT h.\"DocumentId\",d.\"Name\",d.\"Size\" AS \"SizeBytes\",h.\"IsSuccess\",h.\"IsRolledBack\",h.\"ErrorMessage\",h.\"ErrorCode\" " +
			"FROM public.\"UserDataFileMigrationHistory\" h " +
			"LEFT JOIN public.\"Documents\" d ON d.\"Id\" = h.\"DocumentId\" " +
			"WHERE h.\"ProcessId\" = :processId AND (:onlyErrors = false OR h.\"IsSuccess\" = false) " +
			"ORDER BY h.\"DocumentId\" LIMIT :limit OFFSET :offset";

		using IDbConnection conn = GetConnection();
		return conn.Query<UserDataFileMigrationHistoryReportItem>(sql, new { processId, onlyErrors, offset, limit },
			commandType: CommandType.Text);
	}

	/// <summary>
	/// Uses the same filter as GetReport, so it gives the total behind its pages.
	/// </summary>
	public int CountReport(long processId, bool onlyErrors)
	{
		const string sql =
			"SELECT COUNT(*) FROM public.\"UserDataFileMigrationHistory\" " +
			"WHERE \"ProcessId\" = :processId AND (:onlyErrors = false OR \"IsSuccess\" = false)";

		using IDbConnection conn = GetConnection();
		return conn.ExecuteScalar<int>(sql, new { processId, onlyErrors }, commandType: CommandType.Text);
	}

	public int CountRolledBack(long processId)
	{
		const string sql =
			"SELECT COUNT(*) FROM public.\"UserDataFileMigrationHistory\" " +
			"WHERE \"ProcessId\" = :processId AND \"IsRolledBack\" = true";

		using IDbConnection conn = GetConnection();
		return conn.ExecuteScalar<int>(sql, new { processId }, commandType: CommandType.Text);
	}

	/// <summary>
	/// Rolled-back rows without a matching document add nothing, and COALESCE turns an empty sum
	/// into 0.
	/// </summary>
	public long SumRolledBackBytes(long processId)
	{
		const string sql =
			"SELECT COALESCE(SUM(d.\"Size\"), 0) FROM public.\"UserDataFileMigrationHistory\" h " +
			"LEFT JOIN public.\"Documents\" d ON d.\"Id\" = h.\"DocumentId\" " +
			"WHERE h.\"ProcessId\" = :processId AND h.\"IsRolledBack\" = true";

		using IDbConnection conn = GetConnection();
		return conn.ExecuteScalar<long>(sql, new { processId }, commandType: CommandType.Text);
	}
}

/// <summary>
/// Holds the message and code that GetError reads before they become a tuple.
/// </summary>
internal sealed class UserDataFileMigrationHistoryErrorRow
{
	public string? ErrorMessage { get; set; }
	public int ErrorCode { get; set; }
}

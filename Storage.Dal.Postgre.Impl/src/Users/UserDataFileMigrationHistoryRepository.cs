/*
 * Stores and queries per-document results of a user-data file migration process in PostgreSQL
 * through Dapper. Upsert writes rows as files are handled, SetRolledBack flags them as undone, and
 * the remaining methods read them back per process as full rows, id lists, counts, a paged report
 * and a byte total of rolled-back documents. Every method takes its own connection from
 * RepositoryBase for a single statement, so calls share no state beyond the table.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;
using System.Collections.Generic;

namespace Storage.Dal.Postgre.Impl.Users;

/// <summary>
/// Row wrapper for the new-error lookup: pairs the message with its numeric taxonomy
/// code so callers receive both.
/// </summary>
/// <remarks>
/// Internal because Dapper's <c>QuerySingleOrDefault&lt;T&gt;</c> reads the public
/// properties as columns; the public <see cref="IUserDataFileMigrationHistoryRepository.GetError"/>
/// API exposes the (<c>string</c>, <c>int</c>) tuple instead.
/// </remarks>
internal sealed class UserDataFileMigrationHistoryErrorRow
{
    public string? ErrorMessage { get; set; }

    public int ErrorCode { get; set; }
}

/// <summary>
/// Dapper-backed per-document history repository. One row per
/// (<c>ProcessId</c>, <c>DocumentId</c>) carries the per-document outcome.
/// </summary>
public sealed class UserDataFileMigrationHistoryRepository : RepositoryBase, IUserDataFileMigrationHistoryRepository
{
    public UserDataFileMigrationHistoryRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    { }

    /// <summary>
    /// Inserts (or updates on PK conflict) one per-document outcome row. The ON CONFLICT
    /// branch lets the mirror be idempotent across retries: a retry that re-records an
    /// already-failed file overwrites the previous outcome.
    /// </summary>
    public void Upsert(
        long processId,
        long documentId,
        bool isSuccess,
        string? errorMessage,
        int errorCode = 0,
        long? targetDocumentId = null,
        long? sourceDirectoryId = null)
    {
        // ON CONFLICT needs a unique index or constraint on (ProcessId, DocumentId). IsRolledBack
        // is not in the SET list, so an overwrite keeps any earlier rollback flag.
        using var cn = GetConnection();
        const string sql = """
            INSERT INTO public."UserDataFileMigrationHistory"
                         ("ProcessId","DocumentId","IsSuccess","ErrorMessage","ErrorCode","TargetDocumentId","SourceDirectoryId")
            VALUES (:processId,:documentId,:isSuccess,:errorMessage,:errorCode,:targetDocumentId,:sourceDirectoryId)
            ON CONFLICT ("ProcessId","DocumentId") DO UPDATE
                SET "IsSuccess" = EXCLUDED."IsSuccess",
                    "ErrorMessage" = EXCLUDED."ErrorMessage",
                    "ErrorCode" = EXCLUDED."ErrorCode",
                    "TargetDocumentId" = EXCLUDED."TargetDocumentId",
                    "SourceDirectoryId" = EXCLUDED."SourceDirectoryId";
            """;
        cn.Execute(sql, new
        {
            processId,
            documentId,
            isSuccess,
            errorMessage,
            errorCode,
            targetDocumentId,
            sourceDirectoryId
        });
    }

    /// <summary>
    /// Lists every per-document outcome row for the given operation.
    /// </summary>
    public IEnumerable<UserDataFileMigrationHistoryModel> GetByProcessId(long processId)
    {
        using var cn = GetConnection();
        const string sql = """
            SELECT "ProcessId","DocumentId","IsSuccess","ErrorMessage","ErrorCode","IsRolledBack","TargetDocumentId","SourceDirectoryId"
            FROM public."UserDataFileMigrationHistory"
            WHERE "ProcessId" = :processId
            """;
        // Dapper's default buffering materializes the rows before the using statement disposes the
        // connection.
        return cn.Query<UserDataFileMigrationHistoryModel>(sql, new { processId });
    }

    /// <summary>
    /// Document ids whose mirror succeeded for the given operation.
    /// </summary>
    public IEnumerable<long> GetSuccessfulDocumentIds(long processId)
    {
        using var cn = GetConnection();
        const string sql = """
            SELECT "DocumentId"
            FROM public."UserDataFileMigrationHistory"
            WHERE "ProcessId" = :processId AND "IsSuccess" = true
            """;
        // Rows later flagged IsRolledBack still count as successful here.
        return cn.Query<long>(sql, new { processId });
    }

    /// <summary>
    /// COUNT, narrowed to either successful or failed rows.
    /// </summary>
    public int CountByProcessId(long processId, bool isSuccess)
    {
        using var cn = GetConnection();
        const string sql = """
            SELECT COUNT(*) FROM public."UserDataFileMigrationHistory"
            WHERE "ProcessId" = :processId AND "IsSuccess" = :isSuccess
            """;
        // Passing false counts failed rows and true counts successful ones, and a process with no
        // rows gives 0.
        return cn.ExecuteScalar<int>(sql, new { processId, isSuccess });
    }

    public IEnumerable<long> GetPendingRollbackDocumentIds(long processId)
    {
        // Выборка документов требующих отката
        using var cn = GetConnection();
        const string sql = """
            SELECT "DocumentId"
            FROM public."UserDataFileMigrationHistory"
            WHERE "ProcessId" = :processId AND "IsSuccess" = true AND "IsRolledBack" = false
            """;
        // A document drops out of this list once SetRolledBack flags it, which lets an interrupted
        // rollback continue where it stopped.
        return cn.Query<long>(sql, new { processId });
    }

    public void SetRolledBack(long processId, long documentId)
    {
        using var cn = GetConnection();
        const string sql = """
            UPDATE public."UserDataFileMigrationHistory" SET "IsRolledBack" = true
            WHERE "ProcessId" = :processId AND "DocumentId" = :documentId
            """;
        // Flags one pair without checking IsSuccess, and when no row matches the table is left
        // unchanged.
        cn.Execute(sql, new { processId, documentId });
    }

    public (string? errorMessage, int errorCode) GetError(long processId)
    {
        using var cn = GetConnection();
        const string sql = """
            SELECT "ErrorMessage","ErrorCode" FROM public."UserDataFileMigrationHistory"
            WHERE "ProcessId" = :processId AND "IsSuccess" = false LIMIT 1
            """;
        // QuerySingleOrDefault returns null when there is no failed row, which maps to (null, 0).
        // LIMIT 1 keeps it from seeing several rows, but with no ORDER BY the chosen failed row is
        // not fixed.
        var row = cn.QuerySingleOrDefault<UserDataFileMigrationHistoryErrorRow>(sql, new { processId });
        return row is null ? (null, 0) : (row.ErrorMessage, row.ErrorCode);
    }

    public IEnumerable<UserDataFileMigrationHistoryReportItem> GetReport(long processId, bool onlyErrors, int offset, int limit)
    {
        using var cn = GetConnection();
        const string sql = """
            SELECT h."DocumentId", d."Name", d."Size" AS "SizeBytes",
                   h."IsSuccess", h."IsRolledBack", h."ErrorMessage", h."ErrorCode"
            FROM public."UserDataFileMigrationHistory" h
            LEFT JOIN public."Documents" d ON d."Id" = h."DocumentId"
            WHERE h."ProcessId" = :processId
              AND (:onlyErrors = false OR h."IsSuccess" = false)
            ORDER BY h."DocumentId"
            LIMIT :limit OFFSET :offset
            """;
        // For example, offset 0 and limit 50 give the first 50 rows by DocumentId. The LEFT JOIN
        // leaves Name and SizeBytes null for history rows that have no matching Documents row.
        return cn.Query<UserDataFileMigrationHistoryReportItem>(
            sql, new { processId, onlyErrors, offset, limit });
    }

    public int CountReport(long processId, bool onlyErrors)
    {
        using var cn = GetConnection();
        const string sql = """
            SELECT COUNT(*) FROM public."UserDataFileMigrationHistory"
            WHERE "ProcessId" = :processId
              AND (:onlyErrors = false OR "IsSuccess" = false)
            """;
        // Shares GetReport's filter, so the count equals the number of rows its pages cover.
        return cn.ExecuteScalar<int>(sql, new { processId, onlyErrors });
    }

    public int CountRolledBack(long processId)
    {
        using var cn = GetConnection();
        const string sql = """
            SELECT COUNT(*) FROM public."UserDataFileMigrationHistory"
            WHERE "ProcessId" = :processId AND "IsRolledBack" = true
            """;
        // Counts flagged rows regardless of IsSuccess.
        return cn.ExecuteScalar<int>(sql, new { processId });
    }

    public long SumRolledBackBytes(long processId)
    {
        using var cn = GetConnection();
        const string sql = """
            SELECT COALESCE(SUM(d."Size"), 0)
            FROM public."UserDataFileMigrationHistory" h
            LEFT JOIN public."Documents" d ON d."Id" = h."DocumentId"
            WHERE h."ProcessId" = :processId AND h."IsRolledBack" = true
            """;
        // Sizes of documents missing from Documents are null and SUM skips them, and with no
        // rolled-back rows COALESCE yields 0 instead of null.
        return cn.ExecuteScalar<long>(sql, new { processId });
    }
}

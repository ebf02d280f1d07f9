/*
 * Stores DLP scan jobs for files in a PostgreSQL table through Dapper and hands them out to
 * workers as a queue. Insert and Update write whole rows, and the two Get methods read jobs for
 * one document, one file or a set of files and one action, oldest first. AcquireForProcessing is
 * the dequeue step: in one statement it closes jobs that have used up their attempts and claims
 * runnable ones. Enum fields are written as integers and read back under the same column names.
 */
using Dapper;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Dlp;

/// <summary>
/// Queue of DLP scan jobs per file. AcquireForProcessing is what hands jobs to workers.
/// </summary>
public sealed class FileDlpProcessingRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IFileDlpProcessingRepository
{
    /// <summary>
    /// Id is left out of the column list, so the database assigns it, and RETURNING hands it back
    /// as the method's result.
    /// </summary>
    public long Insert(FileDlpProcessingEntity item, ISessionContext? session = null)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        var sql = @"
            INSERT INTO public.""FileDlpProcessing"" (
                ""DocumentId"",
                ""FileId"",
                ""CustomerId"",
                ""Action"",
                ""DlpSettingsId"",
			    ""Status"",
			    ""Attempts"",
			    ""MaxAttempts"",
			    ""InitiatorUserId"",
			    ""LastError"",
			    ""TaskId"",
			    ""CreatedAtUtc"",
			    ""UpdatedAtUtc""
			) VALUES (
                :DocumentId,
                :FileId,
                :CustomerId,
                :Action,
                :DlpSettingsId,
			    :Status,
			    :Attempts,
			    :MaxAttempts,
			    :InitiatorUserId,
			    :LastError,
			    :TaskId,
			    :CreatedAtUtc,
			    :UpdatedAtUtc
			) RETURNING ""Id"";";

        // Action and Status are cast to int because the columns hold the numeric enum values that
        // the queries compare against.
        var p = new
        {
            item.DocumentId,
            item.FileId,
            item.CustomerId,
            Action = (int)item.Action,
            item.DlpSettingsId,
            Status = (int)item.Status,
            item.Attempts,
            item.MaxAttempts,
            item.InitiatorUserId,
            item.LastError,
            item.TaskId,
            item.CreatedAtUtc,
            item.UpdatedAtUtc
        };

        using var db = GetConnection(session);
        return db.ExecuteScalar<long>(sql, p);
    }

    /// <summary>
    /// Overwrites every field except CreatedAtUtc from the item, so the caller must send the full
    /// current state, Attempts included.
    /// </summary>
    public void Update(FileDlpProcessingEntity item, ISessionContext? session = null)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        var sql = @"
			UPDATE public.""FileDlpProcessing""
			SET
                ""DocumentId"" = :DocumentId,
                ""FileId"" = :FileId,
                ""CustomerId"" = :CustomerId,
			    ""Action"" = :Action,
			    ""DlpSettingsId"" = :DlpSettingsId,
			    ""Status"" = :Status,
			    ""Attempts"" = :Attempts,
			    ""MaxAttempts"" = :MaxAttempts,
			    ""InitiatorUserId"" = :InitiatorUserId,
			    ""LastError"" = :LastError,
			    ""TaskId"" = :TaskId,
			    ""UpdatedAtUtc"" = :UpdatedAtUtc
			WHERE ""Id"" = :Id;";

        // Id is bound only for the WHERE clause. If no row has that Id, nothing changes and no
        // error is raised, because the affected-row count is not checked.
        var p = new
        {
            item.DocumentId,
            item.FileId,
            item.CustomerId,
            Action = (int)item.Action,
            item.DlpSettingsId,
            Status = (int)item.Status,
            item.Attempts,
            item.MaxAttempts,
            item.InitiatorUserId,
            item.LastError,
            item.TaskId,
            item.UpdatedAtUtc,
            item.Id
        };

        using var db = GetConnection(session);
        db.Execute(sql, p);
    }

    /// <summary>
    /// When documentId is greater than zero, it alone selects the rows and fileId is ignored.
    /// Otherwise fileId is used. For example, documentId 0 and fileId 42 return the jobs of file
    /// 42, while documentId 7 returns the jobs of document 7 whatever fileId is.
    /// </summary>
    public List<FileDlpProcessingEntity> GetByDocumentAndAction(
        long documentId,
        long fileId,
        DlpScanActions action,
        ISessionContext? session = null)
    {
        var sql = @"
            SELECT
                ""Id"",
                ""DocumentId"",
                ""FileId"",
                ""CustomerId"",
                ""Action"" AS ""Action"",
			    ""DlpSettingsId"",
			    ""Status"" AS ""Status"",
			    ""Attempts"",
			    ""MaxAttempts"",
			    ""InitiatorUserId"",
			    ""LastError"",
			    ""TaskId"",
			    ""CreatedAtUtc"",
			    ""UpdatedAtUtc""
			FROM public.""FileDlpProcessing""
            WHERE (
                (:documentId > 0 AND ""DocumentId"" = :documentId)
                OR (:documentId <= 0 AND ""FileId"" = :fileId)
            )
                AND ""Action"" = :action
            ORDER BY ""CreatedAtUtc"";";

        var p = new
        {
            documentId,
            fileId,
            action = (int)action
        };

        using var db = GetConnection(session);
        return [.. db.Query<FileDlpProcessingEntity>(sql, p)];
    }

    /// <summary>
    /// The collection is bound as one array parameter, which unnest expands into rows for the IN
    /// test. Repeated ids therefore do not repeat result rows.
    /// </summary>
    public ICollection<FileDlpProcessingEntity> GetByFileIds(ICollection<long> fileIds, DlpScanActions action, ISessionContext? session = null)
    {
        var sql = @"
            SELECT
                ""Id"",
                ""DocumentId"",
                ""FileId"",
                ""CustomerId"",
                ""Action"" AS ""Action"",
			    ""DlpSettingsId"",
			    ""Status"" AS ""Status"",
			    ""Attempts"",
			    ""MaxAttempts"",
			    ""InitiatorUserId"",
			    ""LastError"",
			    ""TaskId"",
			    ""CreatedAtUtc"",
			    ""UpdatedAtUtc""
			FROM public.""FileDlpProcessing""
            WHERE ""FileId"" IN(SELECT  unnest(:fileIds))
                AND ""Action"" = :action
            ORDER BY ""CreatedAtUtc"";";

        // An empty fileIds collection becomes an empty array and returns no rows.
        var p = new
        {
            fileIds = fileIds,
            action = (int)action
        };

        using var db = GetConnection(session);
        return [.. db.Query<FileDlpProcessingEntity>(sql, p)];
    }

    /// <summary>
    /// One statement both closes exhausted jobs and claims up to limit runnable ones. It returns
    /// the claimed rows with Status already InProgress and Attempts already incremented.
    /// </summary>
    public List<FileDlpProcessingEntity> AcquireForProcessing(int limit, ISessionContext? session = null)
    {
        // PostgreSQL runs the over_limit UPDATE even though the final statement never reads it.
        // Its rows have Attempts >= MaxAttempts and cte requires Attempts < MaxAttempts, so no row
        // is both closed and claimed. Exhausted rows stay in Error status and match over_limit
        // again on later calls. The position check keeps the message from being appended twice,
        // although UpdatedAtUtc is refreshed each time. Example: LastError null, Attempts 3 and
        // MaxAttempts 3 give the message followed by " Attempts=3/3".
        var sql = @"
            WITH over_limit AS (
                UPDATE public.""FileDlpProcessing"" AS p
                SET
				    ""Status"" = :overLimitStatus,
				    ""LastError"" = CASE
				        WHEN ""LastError"" IS NULL OR btrim(""LastError"") = '' THEN
				            :overLimitMessage || ' Attempts=' || ""Attempts"" || '/' || ""MaxAttempts""
				        WHEN position(:overLimitMessage in ""LastError"") > 0 THEN
				            ""LastError""
				        ELSE
				            ""LastError"" || E'\n' || (:overLimitMessage || ' Attempts=' || ""Attempts"" || '/' || ""MaxAttempts"")
				    END,
				    ""UpdatedAtUtc"" = timezone('utc', now())
                WHERE (
                        p.""Status"" IN (:pending, :error)
                        OR (
                            p.""Status"" = :inProgress
                            AND p.""UpdatedAtUtc"" <= timezone('utc', now()) - make_interval(secs => :staleInProgressSeconds)
                        )
                    )
                  AND p.""Attempts"" >= p.""MaxAttempts""
                RETURNING p.""Id""
            ),
            cte AS (
                SELECT p.""Id""
                FROM public.""FileDlpProcessing"" AS p
                INNER JOIN public.""Files"" AS f ON f.""Id"" = p.""FileId""
                WHERE (
                        p.""Status"" IN (:pending, :error)
                        OR (
                            p.""Status"" = :inProgress
                            AND p.""UpdatedAtUtc"" <= timezone('utc', now()) - make_interval(secs => :staleInProgressSeconds)
                        )
                    )
                  AND p.""Attempts"" < p.""MaxAttempts""
                  AND COALESCE(f.""IsLocal"", FALSE) = FALSE
                ORDER BY p.""UpdatedAtUtc"" , p.""Id"" 
                LIMIT :limit
                FOR UPDATE SKIP LOCKED
            )
            UPDATE public.""FileDlpProcessing"" AS target
            SET
                ""Status"" = :inProgress,
                ""Attempts"" = target.""Attempts"" + 1,
                ""UpdatedAtUtc"" = timezone('utc', now())
            FROM cte
            WHERE target.""Id"" = cte.""Id""
            RETURNING
                target.""Id"",
                target.""DocumentId"",
                target.""FileId"",
                target.""CustomerId"",
                target.""Action"" AS ""Action"",
                target.""DlpSettingsId"",
                target.""Status"" AS ""Status"",
                target.""Attempts"",
                target.""MaxAttempts"",
                target.""InitiatorUserId"",
                target.""LastError"",
                target.""TaskId"",
                target.""CreatedAtUtc"",
                target.""UpdatedAtUtc"";";

        // An InProgress row counts as abandoned and can be reclaimed once it has gone 600 seconds
        // without an update. The claim resets UpdatedAtUtc, which restarts that window for the
        // worker that now holds the row. limit is raised to at least 1, so 0 or a negative value
        // still claims one row.
        var p = new
        {
            pending = (int)FileDlpProcessingStatus.Pending,
            error = (int)FileDlpProcessingStatus.Error,
            overLimitStatus = (int)FileDlpProcessingStatus.Error,
            overLimitMessage = "Превышен лимит попыток обработки записи DLP.",
            inProgress = (int)FileDlpProcessingStatus.InProgress,
            staleInProgressSeconds = 600,
            limit = Math.Max(1, limit)
        };

        // The rows come back as they are after the update. A Pending row with Attempts 2 and
        // MaxAttempts 3 is returned as InProgress with Attempts 3. If it then falls back to Error,
        // the next call closes it through over_limit instead of claiming it again. The cte step
        // locks the rows it picks with FOR UPDATE SKIP LOCKED, so concurrent callers skip rows
        // another transaction holds. It claims only rows whose file exists and is not marked
        // IsLocal, with a null IsLocal counted as false, taking the least recently updated rows
        // first.
        using var db = GetConnection(session);
        return [.. db.Query<FileDlpProcessingEntity>(sql, p)];
    }
}

/*
 * Stores pending share requests for a document or file in the FileSharePending table. Insert adds
 * a request and returns its database-generated Id, which Update later needs to find the row again.
 * GetByDocumentAndAction lists requests for a document, or for a file when no document id is
 * given, with optional status and pending-action filters. Action, PendingAction and Status are
 * stored as integers.
 */
using Dapper;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Entities;
using System;
using System.Collections.Generic;

namespace Storage.Dal.Postgre.Impl.Dlp;

public sealed class FileSharePendingRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IFileSharePendingRepository
{
    /// <summary>
    /// Returns the Id generated by the database, read back through RETURNING. The item's own Id is
    /// neither used nor set, so the caller must take the return value.
    /// </summary>
    public long Insert(FileSharePendingEntity item, ISessionContext? session = null)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        var sql = @"
            INSERT INTO public.""FileSharePending"" (
                ""DocumentId"",
                ""FileId"",
                ""CustomerId"",
                ""Action"",
                ""PendingAction"",
                ""UserId"",
                ""RequestJson"",
                ""Status"",
                ""LastError"",
                ""CreatedAtUtc"",
                ""UpdatedAtUtc""
            ) VALUES (
                :DocumentId,
                :FileId,
                :CustomerId,
                :Action,
                :PendingAction,
                :UserId,
                :RequestJson,
                :Status,
                :LastError,
                :CreatedAtUtc,
                :UpdatedAtUtc
            ) RETURNING ""Id"";";

        var p = new
        {
            item.DocumentId,
            item.FileId,
            item.CustomerId,
            Action = (int)item.Action,
            PendingAction = (int)item.PendingAction,
            item.UserId,
            item.RequestJson,
            Status = (int)item.Status,
            item.LastError,
            item.CreatedAtUtc,
            item.UpdatedAtUtc
        };

        using var db = GetConnection(session);
        return db.ExecuteScalar<long>(sql, p);
    }

    /// <summary>
    /// Overwrites the row whose Id equals item.Id. PendingAction, UserId and CreatedAtUtc are left
    /// out of the SET list, so they keep their inserted values whatever the item holds. If no row
    /// has that Id, nothing changes and no error is raised.
    /// </summary>
    public void Update(FileSharePendingEntity item, ISessionContext? session = null)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        var sql = @"
            UPDATE public.""FileSharePending""
            SET
                ""DocumentId"" = :DocumentId,
                ""FileId"" = :FileId,
                ""CustomerId"" = :CustomerId,
                ""Action"" = :Action,
                ""RequestJson"" = :RequestJson,
                ""Status"" = :Status,
                ""LastError"" = :LastError,
                ""UpdatedAtUtc"" = :UpdatedAtUtc
            WHERE ""Id"" = :Id;";

        var p = new
        {
            item.DocumentId,
            item.FileId,
            item.CustomerId,
            Action = (int)item.Action,
            item.RequestJson,
            Status = (int)item.Status,
            item.LastError,
            item.UpdatedAtUtc,
            item.Id
        };

        using var db = GetConnection(session);
        db.Execute(sql, p);
    }

    /// <summary>
    /// documentId takes precedence: any value above zero selects by DocumentId and ignores fileId,
    /// while zero or less selects by FileId instead. For example, documentId 0 with fileId 42
    /// returns the rows whose FileId is 42 and whose action matches. Results come oldest first by
    /// CreatedAtUtc.
    /// </summary>
    public List<FileSharePendingEntity> GetByDocumentAndAction(
        long documentId,
        long fileId,
        DlpScanActions action,
        FileSharePendingStatus? status = null,
        FilePendingActionType? pendingAction = null,
        ISessionContext? session = null)
    {
        var sql = @"
            SELECT
                ""Id"",
                ""DocumentId"",
                ""FileId"",
                ""CustomerId"",
                ""Action"" AS ""Action"",
                 ""PendingAction"" AS ""PendingAction"",
                ""UserId"",
                ""RequestJson"",
                ""Status"" AS ""Status"",
                ""LastError"",
                ""CreatedAtUtc"",
                ""UpdatedAtUtc""
            FROM public.""FileSharePending""
            WHERE (
                (:documentId > 0 AND ""DocumentId"" = :documentId)
                OR (:documentId <= 0 AND ""FileId"" = :fileId)
            )
              AND ""Action"" = :action
              AND (:pendingAction IS NULL OR ""PendingAction"" = :pendingAction)
              AND (:status IS NULL OR ""Status"" = :status)
            ORDER BY ""CreatedAtUtc"";";

        // A null status or pendingAction is bound as NULL, so the matching IS NULL test in the SQL
        // switches that filter off and rows of any status or pending action are returned.
        var p = new
        {
            documentId,
            fileId,
            action = (int)action,
            status = status.HasValue ? (int?)status : null,
            pendingAction = pendingAction.HasValue ? (int?)pendingAction : null
        };

        using var db = GetConnection(session);
        return [.. db.Query<FileSharePendingEntity>(sql, p)];
    }
}

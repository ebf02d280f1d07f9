/*
 * Reads and writes cached DLP scan results in the FileDlpCache table, keyed by file hash and size
 * together with customer, scan action and DLP settings id. Get returns the cached rows for a file,
 * customer and action, and Upsert inserts a row or refreshes the result on an existing one. Enums
 * are stored and compared as their integer values.
 */
using Dapper;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Entities;
using System;
using System.Collections.Generic;

namespace Storage.Dal.Postgre.Impl.Dlp;

public sealed class FileDlpCacheRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IFileDlpCacheRepository
{
    /// <summary>
    /// Can return several rows because DlpSettingsId is not filtered, so a file checked under two
    /// settings ids gives two entries. Returns an empty list when nothing matches.
    /// </summary>
    public List<FileDlpCacheEntity> Get(string hash, long size, DlpScanActions action, long? customerId, ISessionContext? session = null)
    {
        var sql = @"
            SELECT
                ""Id"",
                ""Hash"",
                ""Size"",
                ""CustomerId"",
                ""Action"" AS ""Action"",
                ""DlpSettingsId"",
                ""Status"" AS ""Status"",
                ""LastError"",
                ""LastCheckedAtUtc""
            FROM public.""FileDlpCache""
            WHERE ""Hash"" = :hash
              AND ""Size"" = :size
              AND ""Action"" = :action
              AND (""CustomerId"" = :customerId OR (""CustomerId"" IS NULL AND :customerId IS NULL));";

        // The customer test treats null as a value: a null customerId matches only rows whose
        // CustomerId is NULL, which plain = would never match.
        var p = new
        {
            hash,
            size,
            action = (int)action,
            customerId
        };

        using var db = GetConnection(session);
        return [.. db.Query<FileDlpCacheEntity>(sql, p)];
    }

    public void Upsert(FileDlpCacheEntity item, ISessionContext? session = null)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        // PostgreSQL's ON CONFLICT needs a unique index on these five columns. On a hit only
        // Status, LastError and LastCheckedAtUtc are overwritten, and the key columns and Id keep
        // their values.
        var sql = @"
            INSERT INTO public.""FileDlpCache"" (
                ""Hash"",
                ""Size"",
                ""CustomerId"",
                ""Action"",
                ""DlpSettingsId"",
                ""Status"",
                ""LastError"",
                ""LastCheckedAtUtc""
            ) VALUES (
                :Hash,
                :Size,
                :CustomerId,
                :Action,
                :DlpSettingsId,
                :Status,
                :LastError,
                :LastCheckedAtUtc
            )
            ON CONFLICT (""Hash"", ""Size"", ""CustomerId"", ""Action"", ""DlpSettingsId"") DO UPDATE
            SET
                ""Status"" = :Status,
                ""LastError"" = :LastError,
                ""LastCheckedAtUtc"" = :LastCheckedAtUtc;";

        var p = new
        {
            item.Hash,
            item.Size,
            item.CustomerId,
            Action = (int)item.Action,
            item.DlpSettingsId,
            Status = (int)item.Status,
            item.LastError,
            item.LastCheckedAtUtc
        };

        using var db = GetConnection(session);
        db.Execute(sql, p);
    }
}

/*
 * Stores and pages through LDAP sync result rows for one customer and task in PostgreSQL using
 * Dapper. Add inserts a batch of results. Get filters the rows by kind and an optional
 * case-insensitive name search, and returns one page together with the total match count. Count
 * gives per-kind totals. Each method opens its own connection and disposes it before returning.
 * Enum values are stored as short numbers and converted back to enums when read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dapper;

using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Import;

namespace Storage.Dal.Postgre.Impl.Import;

public sealed class LdapSyncResultRepository(IConnectionProvider connectionProvider) : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), ILdapSyncResultRepository
{
    public void Add(IReadOnlyCollection<LdapSyncResult> results)
    {
        ArgumentNullException.ThrowIfNull(results, nameof(results));
        // An empty batch returns before a connection is opened.
        if (results.Count == 0)
            return;

        // The enums are cast to short so their parameter types match the short fields that Row
        // reads back. The list is materialized so Dapper can run the INSERT once for each element.
        var rows = results.Select(r => new
        {
            r.TaskId,
            r.CustomerId,
            Kind = (short)r.Kind,
            ObjectType = (short)r.ObjectType,
            r.ObjectName,
            Action = (short)r.Action,
            Stage = (short)r.Stage,
            r.Details,
            r.Reason
        }).ToList();

        using var con = GetConnection();
        con.Execute("INSERT INTO public.\"LdapSyncResults\"(\"TaskId\", \"CustomerId\", \"Kind\", \"ObjectType\", \"ObjectName\", \"Action\", \"Stage\", \"Details\", \"Reason\") " +
                    "VALUES(@TaskId, @CustomerId, @Kind, @ObjectType, @ObjectName, @Action, @Stage, @Details, @Reason)", rows);
    }

    /// <summary>
    /// The total and the page are read with two separate queries that share the same filter. The
    /// total counts all matching rows, not only the rows on the returned page.
    /// </summary>
    public LdapSyncResultPage Get(int customerId, long taskId, LdapSyncResultKind kind, string search, int offset, int count)
    {
        var pattern = BuildPattern(search);
        // Out-of-range paging values are corrected rather than rejected. An offset of -5 becomes
        // 0, and a count of 0 becomes 1 while 500 becomes 200.
        var args = new
        {
            customerId,
            taskId,
            kind = (short)kind,
            pattern,
            offset = Math.Max(0, offset),
            count = Math.Clamp(count, 1, 200)
        };

        using var con = GetConnection();
        // The ::text cast gives the pattern parameter a type, so a null pattern disables the name
        // filter instead of failing. ESCAPE '\' matches the escaping done in BuildPattern.
        var total = con.ExecuteScalar<int>("SELECT COUNT(*) FROM public.\"LdapSyncResults\" " +
                                           "WHERE \"CustomerId\" = @customerId AND \"TaskId\" = @taskId AND \"Kind\" = @kind " +
                                           "AND (@pattern::text IS NULL OR \"ObjectName\" ILIKE @pattern ESCAPE '\\')", args);

        // Ordering by Id keeps the pages stable, so OFFSET and LIMIT step through the rows in
        // insertion order of Id.
        var items = con.Query<Row>("SELECT \"Id\", \"TaskId\", \"CustomerId\", \"Kind\", \"ObjectType\", \"ObjectName\", \"Action\", \"Stage\", \"Details\", \"Reason\", " +
                                   "\"CreatedAt\" FROM public.\"LdapSyncResults\" " +
                                   "WHERE \"CustomerId\" = @customerId AND \"TaskId\" = @taskId AND \"Kind\" = @kind " +
                                   "AND (@pattern::text IS NULL OR \"ObjectName\" ILIKE @pattern ESCAPE '\\') " +
                                   "ORDER BY \"Id\" OFFSET @offset LIMIT @count", args).Select(r => new LdapSyncResult
                                   {
                                       Id = r.Id,
                                       TaskId = r.TaskId,
                                       CustomerId = r.CustomerId,
                                       Kind = (LdapSyncResultKind)r.Kind,
                                       ObjectType = (LdapSyncObjectType)r.ObjectType,
                                       ObjectName = r.ObjectName,
                                       Action = (LdapSyncAction)r.Action,
                                       Stage = (LdapSyncStage)r.Stage,
                                       Details = r.Details,
                                       Reason = r.Reason,
                                       CreatedAt = r.CreatedAt
                                   })
                                   .ToList();

        return new LdapSyncResultPage { Items = items, Total = total };
    }

    /// <summary>
    /// Only kinds that have at least one row appear in the result; a missing key means zero.
    /// COUNT(*) comes back as a long and is narrowed to int.
    /// </summary>
    public IReadOnlyDictionary<LdapSyncResultKind, int> Count(int customerId, long taskId)
    {
        using var con = GetConnection();
        return con.Query<CountRow>("SELECT \"Kind\", COUNT(*) AS \"Total\" FROM public.\"LdapSyncResults\" WHERE \"CustomerId\" = @customerId AND \"TaskId\" = @taskId GROUP BY \"Kind\"",
                new { customerId, taskId })
            .ToDictionary(x => (LdapSyncResultKind)x.Kind, x => (int)x.Total);
    }

    /// <summary>
    /// Turns free text into a contains-pattern for ILIKE. Blank or whitespace input gives null,
    /// which switches the filter off.
    /// </summary>
    private static string BuildPattern(string search)
    {
        if (string.IsNullOrWhiteSpace(search))
            return null;

        // The backslash is escaped first so the escapes added for % and _ are not doubled. For
        // example, "50%_x" becomes "50\%\_x".
        var escaped = search.Trim()
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
        // Wrapping in % matches the text anywhere in the name, so "50\%\_x" becomes "%50\%\_x%".
        return $"%{escaped}%";
    }

    /// <summary>
    /// Raw row shape that Dapper fills; its short fields are converted to the enum types in Get.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; init; }
        public long TaskId { get; init; }
        public int CustomerId { get; init; }
        public short Kind { get; init; }
        public short ObjectType { get; init; }
        public string ObjectName { get; init; }
        public short Action { get; init; }
        public short Stage { get; init; }
        public string Details { get; init; }
        public string Reason { get; init; }
        public DateTime CreatedAt { get; init; }
    }

    /// <summary>
    /// Row shape for one GROUP BY result in Count; Total is a long because COUNT returns bigint.
    /// </summary>
    private sealed class CountRow
    {
        public short Kind { get; init; }
        public long Total { get; init; }
    }
}

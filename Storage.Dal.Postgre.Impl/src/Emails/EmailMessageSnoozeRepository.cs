/*
 * Reads and writes rows of the EmailMessageSnoozes table with Dapper, one row per message keyed by
 * MessageId. Each method opens its own connection from the base class, runs one parameterized text
 * command and disposes the connection before returning. Reads work by single id, by a list of ids,
 * or as pages of rows whose snooze time has passed; writes upsert in bulk and delete one row.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;

namespace Storage.Dal.Postgre.Impl.Emails;

/// <summary>
/// Every method uses the connection named by ConstsRepositories.StorageServerConnection, which is
/// handed to the base class.
/// </summary>
public sealed class EmailMessageSnoozeRepository(IConnectionProvider connectionProvider) :
    RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IEmailMessageSnoozeRepository
{
    public bool ExistsSnooze(long messageId)
    {
        var param = new { messageId };
        const string command = """
                               SELECT EXISTS (
                                   SELECT 1 
                                   FROM public."EmailMessageSnoozes" 
                                   WHERE "MessageId" = :messageId);
                               """;

        using var db = GetConnection();
        // EXISTS always yields one true or false row, so the scalar is never null, even for an
        // unknown messageId.
        return db.ExecuteScalar<bool>(command, param, commandType: CommandType.Text);
    }

    public EmailMessageSnooze? GetSnooze(long messageId)
    {
        var param = new { messageId };

        const string command =
            """SELECT "MessageId","OriginalFolderId","SnoozeUntilUtc","Timestamp" FROM public."EmailMessageSnoozes" WHERE "MessageId" = :messageId LIMIT 1""";

        using var db = GetConnection();
        // Returns null when the message has no snooze row.
        return db.QueryFirstOrDefault<EmailMessageSnooze>(command, param, commandType: CommandType.Text);
    }

    public List<EmailMessageSnooze> GetSnoozes(List<long> messageIds)
    {
        // An empty list returns early without opening a connection.
        if (!messageIds.FastAny())
            return [];

        var param = new { messageIds };

        const string command =
            """
            SELECT "MessageId","OriginalFolderId","SnoozeUntilUtc","Timestamp" FROM public."EmailMessageSnoozes" 
            WHERE "MessageId" IN (SELECT unnest(:messageIds))
            """;

        using var db = GetConnection();
        return [.. db.Query<EmailMessageSnooze>(command, param, commandType: CommandType.Text)];
    }

    /// <summary>
    /// Keyset paging: pass the last returned row's SnoozeUntilUtc and MessageId to fetch the next
    /// page. The row comparison keeps ties on the same time from being skipped or repeated, because
    /// the ORDER BY uses the same two columns.
    /// </summary>
    public List<EmailMessageSnooze> GetExpired(DateTime nowUtc, DateTime lastTime, long lastId, int limit)
    {
        // Example with limit 2 and rows (10:00, 5), (10:00, 7), (10:05, 2): the first page returns
        // 5 and 7, then passing (10:00, 7) returns only 2, because (10:00, 7) > (10:00, 7) is
        // false.
        var param = new
        {
            nowUtc,
            lastTime,
            lastId,
            limit
        };

        const string command =
            """
            SELECT "MessageId","OriginalFolderId","SnoozeUntilUtc","Timestamp" FROM public."EmailMessageSnoozes"
            WHERE "SnoozeUntilUtc" <= :nowUtc AND ("SnoozeUntilUtc", "MessageId") > (:lastTime, :lastId)
            ORDER BY "SnoozeUntilUtc" , "MessageId" 
            LIMIT :limit
            """;

        using var db = GetConnection();
        return [.. db.Query<EmailMessageSnooze>(command, param, commandType: CommandType.Text)];
    }

    public void UpsertSnooze(List<long> messageIds, long originalFolderId, DateTime snoozeUntilUtc)
    {
        var param = new { messageIds, originalFolderId, snoozeUntilUtc };

        const string command =
            """
            INSERT INTO public."EmailMessageSnoozes" ("MessageId","OriginalFolderId","SnoozeUntilUtc") SELECT unnest(:messageIds),:originalFolderId,:snoozeUntilUtc 
            ON CONFLICT ("MessageId") DO UPDATE SET "SnoozeUntilUtc" = EXCLUDED."SnoozeUntilUtc"
            """;

        using var db = GetConnection();
        db.Execute(command, param, commandType: CommandType.Text);
    }

    public void DeleteSnooze(long messageId)
    {
        var param = new { messageId };

        // A message with no snooze row deletes nothing and raises no error.
        const string command = """DELETE FROM public."EmailMessageSnoozes" WHERE "MessageId" = :messageId""";

        using var db = GetConnection();
        db.Execute(command, param, commandType: CommandType.Text);
    }
}

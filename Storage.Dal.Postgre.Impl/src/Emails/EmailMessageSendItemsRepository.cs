/*
 * Stores outgoing-email send items in a PostgreSQL table through Dapper, for both the code that
 * queues them and the workers that send them. Items are added one at a time or as a batch that can
 * join the caller's transaction. Workers then pull candidates with LoadUnsent, LoadAppended or
 * GetUnsentByIds, claim each one with TryStartSend, and write progress back with Update.
 * StatusTimestamp is the shared concurrency token: LoadUnsent stamps it as a five-minute lease,
 * TryStartSend succeeds only while the caller's copy still matches it, and Update moves it forward
 * from the SMTP and IMAP timestamps. The remaining methods read failures and status, reset retries
 * and delete rows.
 */
namespace Storage.Dal.Postgre.Impl.Emails;

using Dapper;
using Npgsql;
using Server.Contracts;
using Server.Contracts.Entities.Email;
using Server.Contracts.Emails;
using Server.Dal;
using Server.Dal.Emails;
using Server.Dal.Emails.Entities;
using System.Data;
using System.Text.Json;

/// <summary>
/// Each public method opens its own connection from the context and disposes it on return. Only the
/// InsertBatch overload that takes a transactional context runs inside a transaction it does not
/// own.
/// </summary>
public class EmailMessageSendItemsRepository : RepositoryBase, IEmailMessageSendItemsRepository
{
    /// <summary>
    /// Default page size, used when LoadUnsent or GetFailures receives a non-positive limit.
    /// </summary>
    private const int BatchSize = 100;

    /// <summary>
    /// Column list for the single-row and failure queries. Dapper maps columns by name, so the
    /// different order from Select does not change the result.
    /// </summary>
    private const string SelectFields =
        "\"Id\",\"Timestamp\",\"UserEmailId\",\"CustomerId\",\"NeedImapSave\",\"Message\",\"EmailMessageId\",\"ReplyToId\",\"EventId\",\"ParticipantIds\",\"Type\",\"Status\",\"SmtpStatus\",\"SmtpStatusTimestamp\",\"ImapStatus\",\"ImapStatusTimestamp\",\"SmtpTryCount\",\"ImapTryCount\",\"LastSmtpError\",\"LastImapError\",\"StatusTimestamp\"";

    /// <summary>
    /// Full select prefix including the table name, used by LoadAppended, which appends its own
    /// where clause.
    /// </summary>
    private const string Select = "select \"Id\",\"StatusTimestamp\",\"Timestamp\",\"UserEmailId\",\"CustomerId\",\"NeedImapSave\",\"Message\",\"EmailMessageId\",\"ReplyToId\",\"EventId\",\"ParticipantIds\",\"Type\",\"Status\",\"SmtpStatus\",\"SmtpStatusTimestamp\",\"ImapStatus\",\"ImapStatusTimestamp\",\"SmtpTryCount\",\"ImapTryCount\",\"LastSmtpError\",\"LastImapError\" from public.\"EmailMessageSendItems\"";

    public EmailMessageSendItemsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, Server.Dal.ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>
    /// Claims an item for sending by moving it to Sending in one conditional update. Returns false
    /// if another worker changed the row since it was read, if its status is no longer null or
    /// None, or if its parent message has left the Outbox and Scheduled folders.
    /// </summary>
    public bool TryStartSend(EmailMessageSendItem item, ISessionContext ctx)
    {
        using var con = GetConnection(ctx);
        // The transaction holds the parent-message row lock until the update has run, so a
        // concurrent change to that message row waits. The commit releases the lock whether or not
        // a row was claimed.
        using var tx = con.BeginTransaction();

        // Сначала блокируем родительское письмо.
        // Отсутствующий родитель проверит UPDATE ниже.
        _ = con.Execute("""
            select "Id"
            from public."EmailMessages"
            where "Id"=:messageId
            for update
            """, new { messageId = item.EmailMessageId });

        // StatusTimestamp works as an optimistic version: the row matches only if it still holds
        // the value the caller loaded. clock_timestamp writes a fresh value, so a second claim
        // made with the same stale copy matches nothing and returns null.
        var statusTimestamp = con.ExecuteScalar<DateTime?>("""
            update public."EmailMessageSendItems"
            set "Status"=:sending,
                "StatusTimestamp"=timezone('utc', clock_timestamp())
            where "Id"=:id
                and "EmailMessageId"=:messageId
                and "StatusTimestamp"=:timestamp
                and ("Status" is null or "Status"=:none)
                and exists (
                    select 1
                    from public."EmailMessages" m
                    join public."EmailFolders" f on f."Id"=m."FolderId"
                    where m."Id"=:messageId
                        and f."Type" in (:outbox, :scheduled)
                )
            returning "StatusTimestamp"
            """,
        new
        {
            id = item.Id,
            messageId = item.EmailMessageId,
            timestamp = item.StatusTimestamp,
            none = (int)EmailMessageSendState.None,
            sending = (int)EmailMessageSendState.Sending,
            outbox = (int)EmailFolderType.Outbox,
            scheduled = (int)EmailFolderType.Scheduled
        });

        tx.Commit();
        // The new token is copied into the item only on success, so a later Update carries the
        // current StatusTimestamp. On failure the item keeps its old value.
        if (statusTimestamp.HasValue)
        {
            item.StatusTimestamp = statusTimestamp.Value;
        }

        return statusTimestamp.HasValue;
    }

    /// <summary>
    /// Returns items in None status among the given ids whose Timestamp is later than
    /// antiRaceLimit, oldest first. The rows are neither locked nor stamped.
    /// </summary>
    public List<EmailMessageSendItem> LoadAppended(List<long> ids, DateTime antiRaceLimit, ISessionContext ctx)
    {
        using var con = GetConnection(ctx);
        return con.Query<EmailMessageSendItem>($"""
            {Select}
            where "Timestamp" > @antiRaceLimit
            and "Id" in (select unnest(@ids))
            and "Status" = @status
            order by "Timestamp"
            """,
            new { antiRaceLimit, ids, status = (int)EmailMessageSendState.None }
        ).ToList();
    }

    /// <summary>
    /// Fetches up to limit claimable items with Id above startId, ordered by Id, so a caller can
    /// page by passing the largest Id it last received. A row qualifies while both try counts (null
    /// counts as 0) stay below their maxima and its StatusTimestamp is null or more than five
    /// minutes old. A Message-type item that is linked to an email message and already Sending
    /// comes back only if SMTP reported success, so a send already in progress is not started
    /// again.
    /// </summary>
    public List<EmailMessageSendItem> LoadUnsent(long startId, int limit, DateTime antiRaceLimit, int smtpTryCountMax, int imapTryCountMax, ISessionContext ctx)
    {
        if (limit <= 0)
        {
            limit = BatchSize;
        }

        // FOR UPDATE SKIP LOCKED lets concurrent workers take separate rows instead of waiting on
        // each other. The outer update then stamps StatusTimestamp with now(), which hides the
        // returned rows from further LoadUnsent calls for five minutes and so acts as a lease. For
        // example, a row stamped at 12:00 UTC is skipped until 12:05.
        var sql = """
            with
                locked_rows as (
                    select "Id","StatusTimestamp","Timestamp","UserEmailId","CustomerId","NeedImapSave","Message","EmailMessageId","ReplyToId","EventId","ParticipantIds","Type","Status","SmtpStatus","SmtpStatusTimestamp","ImapStatus","ImapStatusTimestamp","SmtpTryCount","ImapTryCount","LastSmtpError","LastImapError"
                    from public."EmailMessageSendItems"
                    where "Id" > :startId and ("Status" IS NULL OR "Status" IN(:none,:sending)) 
                        and ("Type" is distinct from :messageType or "EmailMessageId" is null or "Status" is distinct from :sending or "SmtpStatus"=:smtpSuccess) 
                        and coalesce("SmtpTryCount", 0) < :smtpTryCountMax 
                        and coalesce("ImapTryCount", 0) < :imapTryCountMax 
                        and ("StatusTimestamp" IS NULL OR "StatusTimestamp" < (timezone('utc', now()) - INTERVAL '5 minutes')) 
                    order by "Id" 
                    limit :limit for update skip locked
                )
            UPDATE public."EmailMessageSendItems" AS target 
                SET "StatusTimestamp" = timezone('utc', now())
                FROM locked_rows 
                WHERE target."Id" = locked_rows."Id"
                RETURNING target.*
        """;

        using var con = GetConnection(ctx);
        using var tx = con.BeginTransaction();
        var res = con.Query<EmailMessageSendItem>(sql,
            new
            {
                antiRaceLimit,
                startId,
                none = EmailMessageSendState.None,
                sending = EmailMessageSendState.Sending,
                smtpSuccess = (int)EmailMessageSmtpStatus.Success,
                messageType = (int)EmailMessageSendType.Message,
                smtpTryCountMax,
                imapTryCountMax,
                limit,
            }).ToList();
        // The commit makes the new timestamps visible. The returned items carry the stamped
        // StatusTimestamp that a later TryStartSend must match.
        tx.Commit();
        return res;
    }

    /// <summary>
    /// Applies the same eligibility rules as LoadUnsent, but only to the given ids. It has no
    /// five-minute age check and does not lock or stamp the rows.
    /// </summary>
    public List<EmailMessageSendItem> GetUnsentByIds(IReadOnlyCollection<long> ids, int smtpTryCountMax, int imapTryCountMax, ISessionContext ctx)
    {
        // A null or empty id collection returns an empty list without touching the database.
        if (ids == null || ids.Count == 0)
        {
            return [];
        }

        var sql = """
                select "Id","StatusTimestamp","Timestamp","UserEmailId","CustomerId","NeedImapSave","Message","EmailMessageId","ReplyToId","EventId","ParticipantIds","Type","Status","SmtpStatus","SmtpStatusTimestamp","ImapStatus","ImapStatusTimestamp","SmtpTryCount","ImapTryCount","LastSmtpError","LastImapError"
                    from public."EmailMessageSendItems"
                    where "Id" in (select unnest(:ids)) 
                        and ("Status" IS NULL OR "Status" IN(:none,:sending)) 
                        and ("Type" is distinct from :messageType or "EmailMessageId" is null or "Status" is distinct from :sending or "SmtpStatus"=:smtpSuccess) 
                        and coalesce("SmtpTryCount", 0) < :smtpTryCountMax 
                        and coalesce("ImapTryCount", 0) < :imapTryCountMax 
                    order by "Id"
        """;

        using var con = GetConnection(ctx);
        var res = con.Query<EmailMessageSendItem>(sql,
            new
            {
                ids = ids.ToArray(),
                none = (int)EmailMessageSendState.None,
                sending = (int)EmailMessageSendState.Sending,
                smtpSuccess = (int)EmailMessageSmtpStatus.Success,
                messageType = (int)EmailMessageSendType.Message,
                smtpTryCountMax,
                imapTryCountMax,
            }).ToList();

        return res;
    }

    /// <summary>
    /// Returns the row with that Id, or null when no row exists.
    /// </summary>
    public EmailMessageSendItem GetById(long id, ISessionContext ctx)
    {
        var sql = $"select {SelectFields} from public.\"EmailMessageSendItems\" where \"Id\"=:id limit 1";

        using var db = GetConnection(ctx);
        var result = db.QueryFirstOrDefault<EmailMessageSendItem>(sql, new { id });
        return result;
    }

    /// <summary>
    /// Returns the first item for the email message id, or null when there is none.
    /// </summary>
    public EmailMessageSendItem GetByEmailMessageId(long id, ISessionContext ctx)
    {
        var sql = $"select {SelectFields} from public.\"EmailMessageSendItems\" where \"EmailMessageId\"=:id limit 1";

        using var db = GetConnection(ctx);
        var result = db.QueryFirstOrDefault<EmailMessageSendItem>(sql, new { id });
        return result;
    }

    /// <summary>
    /// Pages through the items in Failure status for one UserEmailId. A non-positive size becomes
    /// 100 and a negative offset becomes 0.
    /// </summary>
    public List<EmailMessageSendItem> GetFailures(long userEmailId, int offset, int size, SortMode sortOrder, ISessionContext ctx)
    {
        if (size <= 0)
        {
            size = BatchSize;
        }
        if (offset < 0)
        {
            offset = 0;
        }
        // SortMode.Evbera sorts by StatusTimestamp ascending; every other mode sorts descending.
        var orderBy = sortOrder == SortMode.Evbera ? """order by "StatusTimestamp" """ : """order by "StatusTimestamp" desc""";
        var sql = $"select {SelectFields} from public.\"EmailMessageSendItems\" where \"UserEmailId\"=:userEmailId and \"Status\"=:status {orderBy} offset :offset limit :size";

        using var db = GetConnection(ctx);
        var result = db.Query<EmailMessageSendItem>(sql, new { userEmailId, status = (int)EmailMessageSendState.Failure, offset, size, }).ToList();
        return result;
    }

    /// <summary>
    /// Counts the same rows that GetFailures pages through.
    /// </summary>
    public int GetFailuresCount(long userEmailId, ISessionContext ctx)
    {
        var sql = $"select count(*) from public.\"EmailMessageSendItems\" where \"UserEmailId\"=:userEmailId and \"Status\"=:status";

        using var db = GetConnection(ctx);
        var result = db.ExecuteScalar<int>(sql, new { userEmailId, status = (int)EmailMessageSendState.Failure });
        return result;
    }

    /// <summary>
    /// Inserts items one statement at a time and writes each new Id back into its item; a null list
    /// throws. If an item's EmailMessageId already exists, ON CONFLICT skips it, no row is
    /// returned, and its Id becomes 0. For example, if two items share an EmailMessageId, the first
    /// gets a new Id and the second gets 0.
    /// </summary>
    public void Insert(List<EmailMessageSendItem> items, ISessionContext ctx)
    {
        ArgumentNullException.ThrowIfNull(items, nameof(items));

        using var con = GetConnection(ctx);
        var sql = $"""
            insert into public."EmailMessageSendItems" ("UserEmailId","CustomerId","NeedImapSave","Message","EmailMessageId","ReplyToId","EventId","Type","ParticipantIds","Status") 
            values(:UserEmailId,:CustomerId,:NeedImapSave,:Message,:EmailMessageId,:ReplyToId,:EventId,:Type,:ParticipantIds,:Status) 
            ON CONFLICT ("EmailMessageId") DO NOTHING RETURNING "Id"
        """;
        foreach (var item in items)
        {
            // PostgreSQL text cannot contain NUL characters, so they are removed before the
            // insert. This changes the caller's item.
            if (!string.IsNullOrEmpty(item.Message))
            {
                item.Message = item.Message.Replace("\0", "");
            }

            item.Id = con.ExecuteScalar<long?>(sql, item) ?? 0;
        }
    }

    /// <summary>
    /// Inserts the batch on a fresh connection without an explicit transaction.
    /// </summary>
    public void InsertBatch(IReadOnlyCollection<EmailMessageSendItem> items, ISessionContext ctx)
    {
        using var con = GetConnection(ctx);
        InsertBatch(items, con, null);
    }

    /// <summary>
    /// Requires an active session transaction. Passes the wrapper's open transaction to the query
    /// so the batch commits or rolls back together with the caller's other work.
    /// </summary>
    public void InsertBatch(IReadOnlyCollection<EmailMessageSendItem> items, ITransactionalSessionContext transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction, nameof(transaction));
        if (!transaction.HasActiveTransaction)
        {
            throw new InvalidOperationException("Нет активной транзакции для пакетной вставки в outbox.");
        }

        using var con = GetConnection(transaction);
        var dbTransaction = (con as PgConnectionWrapper)?.Transaction
                            ?? throw new InvalidOperationException("Подключение не участвует в транзакции сессии.");
        InsertBatch(items, con, dbTransaction);
    }

    /// <summary>
    /// Inserts all items in one statement and writes the generated Ids back into the caller's
    /// objects. Empty input does nothing and null throws. Unlike Insert, there is no ON CONFLICT
    /// clause, so a duplicate EmailMessageId fails the whole statement.
    /// </summary>
    private static void InsertBatch(
        IReadOnlyCollection<EmailMessageSendItem> items,
        IDbConnection con,
        IDbTransaction? dbTransaction)
    {
        ArgumentNullException.ThrowIfNull(items, nameof(items));

        if (items.Count == 0)
        {
            return;
        }

        // Ordinal records each item's position in this array so that each returned Id can be
        // mapped back to the right object.
        var source = items.ToArray();
        var payloads = source
            .Select((item, index) => new
            {
                Ordinal = index,
                item.UserEmailId,
                item.CustomerId,
                item.NeedImapSave,
                Message = item.Message?.Replace("\0", string.Empty),
                item.EmailMessageId,
                item.ReplyToId,
                item.EventId,
                Type = (int)item.Type,
                item.ParticipantIds,
                Status = (int)item.Status
            })
            .ToArray();

        // The items travel as one JSON parameter, which jsonb_to_recordset unpacks into rows. Ids
        // are drawn from the table's serial sequence in the prepared step rather than by the
        // insert default, so each Ordinal is paired with its Id before the insert and the join on
        // InsertedId recovers that pairing. The record column names must match the payload
        // property names.
        var sql = """
            WITH source AS (
                SELECT *
                FROM jsonb_to_recordset(CAST(:json AS jsonb)) AS item(
                    "Ordinal" integer,
                    "UserEmailId" bigint,
                    "CustomerId" integer,
                    "NeedImapSave" boolean,
                    "Message" text,
                    "EmailMessageId" bigint,
                    "ReplyToId" bigint,
                    "EventId" bigint,
                    "Type" integer,
                    "ParticipantIds" text,
                    "Status" integer)),
            prepared AS (
                SELECT source.*,
                       nextval(pg_get_serial_sequence('public."EmailMessageSendItems"', 'Id')) AS "InsertedId"
                FROM source),
            inserted AS (
                INSERT INTO public."EmailMessageSendItems" (
                    "Id","UserEmailId","CustomerId","NeedImapSave","Message",
                    "EmailMessageId","ReplyToId","EventId","Type","ParticipantIds","Status")
                SELECT "InsertedId","UserEmailId","CustomerId","NeedImapSave","Message","EmailMessageId","ReplyToId","EventId","Type","ParticipantIds","Status"
                FROM prepared
                RETURNING "Id")
            SELECT inserted."Id", prepared."Ordinal"
            FROM inserted
            JOIN prepared ON prepared."InsertedId"=inserted."Id"
            ORDER BY prepared."Ordinal";
            """;

        // Example: three items might return (Id 501, Ordinal 0), (502, 1) and (503, 2). Ordering
        // by Ordinal keeps the rows in input order.
        var insertedRows = con.Query<(long Id, int Ordinal)>(
            sql,
            new { json = JsonSerializer.Serialize(payloads) },
            dbTransaction).ToList();
        // The method throws before any Id is written back if the number of returned rows differs
        // from the number of items, if any Id is non-positive, or if any Id repeats. This means
        // items never end up with only some of their Ids assigned.
        if (insertedRows.Count != source.Length ||
            insertedRows.Any(static x => x.Id <= 0) ||
            insertedRows.Select(static x => x.Id).Distinct().Count() != insertedRows.Count)
        {
            throw new InvalidOperationException("Не удалось однозначно сопоставить идентификаторы пакетно добавленных email-сообщений.");
        }

        foreach (var inserted in insertedRows)
        {
            source[inserted.Ordinal].Id = inserted.Id;
        }
    }

    /// <summary>
    /// Writes the item's statuses, timestamps, try counts and errors back by Id and leaves other
    /// columns unchanged. Before writing, StatusTimestamp is moved to the later of the SMTP and
    /// IMAP timestamps when that value is also newer than the current one.
    /// </summary>
    public void Update(EmailMessageSendItem item, ISessionContext ctx)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));

        // Example: SMTP 10:05, IMAP 10:02 and status 10:00 give 10:05. If the SMTP and IMAP
        // timestamps are equal, neither branch applies and StatusTimestamp keeps its value.
        if (item.SmtpStatusTimestamp > item.ImapStatusTimestamp && item.SmtpStatusTimestamp > item.StatusTimestamp)
        {
            item.StatusTimestamp = item.SmtpStatusTimestamp;
        }
        else if (item.ImapStatusTimestamp > item.SmtpStatusTimestamp && item.ImapStatusTimestamp > item.StatusTimestamp)
        {
            item.StatusTimestamp = item.ImapStatusTimestamp;
        }

        using var con = GetConnection(ctx);
        var sql = $"update public.\"EmailMessageSendItems\" set \"Status\"=:Status,\"SmtpStatus\"=:SmtpStatus,\"SmtpStatusTimestamp\"=:SmtpStatusTimestamp,\"StatusTimestamp\"=:StatusTimestamp,\"ImapStatus\"=:ImapStatus,\"ImapStatusTimestamp\"=:ImapStatusTimestamp,\"SmtpTryCount\"=:SmtpTryCount,\"ImapTryCount\"=:ImapTryCount,\"LastSmtpError\"=:LastSmtpError,\"LastImapError\"=:LastImapError where \"Id\"=:Id";

        _ = con.Execute(sql, item);
    }

    /// <summary>
    /// Deletes the listed ids in one statement by unnesting the array parameter; ids that are not
    /// present are ignored.
    /// </summary>
    public void Delete(List<long> ids, ISessionContext ctx)
    {
        var sql = $"""delete from public."EmailMessageSendItems" where "Id" in (select unnest(:ids))""";

        using var db = GetConnection(ctx);
        _ = db.Execute(sql, new { ids });
    }

    /// <summary>
    /// Removes every send item of the email message.
    /// </summary>
    public void DeleteByEmailMessageId(long emailMessageId, ISessionContext ctx)
    {
        var sql = $"""
            delete from public."EmailMessageSendItems" where "EmailMessageId"=:emailMessageId
            """;

        using var db = GetConnection(ctx);
        _ = db.Execute(sql, new { emailMessageId });
    }

    /// <summary>
    /// Sets the message's status columns and try counts to zero and clears both error texts, so the
    /// try-count limits in LoadUnsent and GetUnsentByIds no longer exclude these rows.
    /// StatusTimestamp is left unchanged, so the five-minute lease still applies.
    /// </summary>
    public void ResetFailedStateByEmailMessageId(long emailMessageId, ISessionContext ctx)
    {
        var sql = $"""
            update public."EmailMessageSendItems" set "Status"=0, "SmtpStatus"=0, "ImapStatus"=0, "SmtpTryCount"=0, "ImapTryCount"=0, "LastSmtpError"=null, "LastImapError"= null where "EmailMessageId"=:emailMessageId 
            """;

        using var db = GetConnection(ctx);
        _ = db.Execute(sql, new { emailMessageId });
    }

    /// <summary>
    /// Removes all items in Deleting status.
    /// </summary>
    public void Clean(ISessionContext ctx)
    {
        var sql = $"""delete from public."EmailMessageSendItems" where "Status"=:status""";

        using var db = GetConnection(ctx);
        _ = db.Execute(sql, new { status = (int)EmailMessageSendState.Deleting });
    }

    /// <summary>
    /// Returns the SMTP and IMAP statuses and last errors of the message's first send item, or the
    /// default value when it has none.
    /// </summary>
    public SendingStatusItem GetSendingStatus(long emailMessageId, ISessionContext ctx)
    {
        var sql = $"""select "EmailMessageId","SmtpStatus","ImapStatus","LastSmtpError","LastImapError" from public."EmailMessageSendItems" where "EmailMessageId"=:emailMessageId limit 1""";

        using var db = GetConnection(ctx);
        var result = db.QueryFirstOrDefault<SendingStatusItem>(sql, new { emailMessageId });
        return result;
    }
}

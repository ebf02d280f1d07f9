/*
 * Stores event reminders and their per-contact email recipients in PostgreSQL, and tracks them
 * from creation to a finished report. A reminder is inserted first, then its recipients, each in
 * status 1 (the code's InProgress value) and tied to an email send item. CompleteEmail,
 * FailStuckRecipients and FailOrphanedRecipients move recipients out of status 1. Once no
 * recipient of a reminder is left in status 1, GetPendingReports lists it. GetReportForUpdate then
 * locks and loads it, and CompleteReport or RegisterReportFailure ends the attempt. Every method
 * runs on the connection that GetConnection returns for the caller's session.
 */
#region Using Directives

using System.Data;
using Dapper;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;

#endregion

namespace Storage.Dal.Postgre.Impl.Notifications;

public sealed class EventReminderRepository(
    IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection),
      IEventReminderRepository
{
    /// <summary>
    /// RETURNING * hands back the stored row, so the result carries the columns the database fills
    /// in, such as Id, which RegisterRecipients needs as ReminderId.
    /// </summary>
    public EventReminder Register(EventReminder reminder, ISessionContext session)
    {
        ArgumentNullException.ThrowIfNull(reminder);

        using var connection = GetConnection(session);
        return connection.QuerySingle<EventReminder>(@"
                INSERT INTO public.""EventReminders"" (
                    ""InitiatorId"", ""CustomerId"", ""ReportEmail"", ""Params"", ""EventId"", ""OccurrenceStart"")
                VALUES (@InitiatorId, @CustomerId, @ReportEmail, @Params, @EventId, @OccurrenceStart) RETURNING *;",
            reminder);
    }

    public void RegisterRecipients(List<EventReminderRecipient> recipients, ISessionContext session)
    {
        ArgumentNullException.ThrowIfNull(recipients);

        // An empty list returns before any connection is opened.
        if (recipients.Count == 0)
        {
            return;
        }

        using var connection = GetConnection(session);
        // The five parallel arrays are built from the same list, so they always have equal length,
        // and unnest zips them back into one row per recipient, inserting all of them in a single
        // statement.
        connection.Execute(@"
                INSERT INTO public.""EventReminderRecipients"" (
                    ""ReminderId"", ""ContactId"", ""RecipientEmail"", ""EmailStatus"", ""EmailSendItemId"")
                SELECT source.""ReminderId"", source.""ContactId"", source.""RecipientEmail"",
                    source.""EmailStatus"", source.""EmailSendItemId""
                FROM unnest(@ReminderIds::bigint[], @ContactIds::bigint[], @RecipientEmails::text[],
                    @EmailStatuses::integer[], @EmailSendItemIds::bigint[])
                    AS source(""ReminderId"", ""ContactId"", ""RecipientEmail"", ""EmailStatus"", ""EmailSendItemId"");",
            new
            {
                ReminderIds = recipients.Select(x => x.ReminderId).ToArray(),
                ContactIds = recipients.Select(x => x.ContactId).ToArray(),
                RecipientEmails = recipients.Select(x => x.RecipientEmail).ToArray(),
                EmailStatuses = recipients.Select(x => (int)x.EmailStatus).ToArray(),
                EmailSendItemIds = recipients.Select(x => x.EmailSendItemId).ToArray()
            });
    }

    public void CompleteEmail(long sendItemId, EventReminderStatus status, ISessionContext session)
    {
        using var connection = GetConnection(session);
        // Only rows still in status 1 change, so a late or repeated completion cannot overwrite a
        // status another method has already set, such as the Failed value written by
        // FailStuckRecipients.
        connection.Execute(@"
                UPDATE public.""EventReminderRecipients"" SET ""EmailStatus"" = @Status
                WHERE ""EmailSendItemId"" = @SendItemId AND ""EmailStatus"" = 1;",
            new { SendItemId = sendItemId, Status = (int)status });
    }

    public List<long> GetPendingReports(long startId, int limit, ISessionContext session)
    {
        using var connection = GetConnection(session);
        // Keyset paging: pass the last returned Id as the next startId. With startId 0 and limit
        // 100, a reminder with Id 42 is listed only if its report is not created, any retry time
        // has passed, and none of its recipients is still in status 1.
        return connection.Query<long>(@"
                SELECT r.""Id"" FROM public.""EventReminders"" r
                WHERE r.""Id"" > @StartId AND NOT r.""ReportCreated""
                  AND (r.""ReportRetryAt"" IS NULL OR r.""ReportRetryAt"" <= timezone('utc', now()))
                  AND NOT EXISTS (SELECT 1 FROM public.""EventReminderRecipients"" p
                    WHERE p.""ReminderId"" = r.""Id"" AND p.""EmailStatus"" = 1)
                ORDER BY r.""Id"" LIMIT @Limit;", new { StartId = startId, Limit = limit }).ToList();
    }

    public EventReminder? GetReportForUpdate(long reminderId, ISessionContext session)
    {
        using var connection = GetConnection(session);
        // SKIP LOCKED makes this return null when another transaction holds the row, as well as
        // when the report is created or recipients are pending. The row lock lasts until the
        // session's transaction ends, so CompleteReport or RegisterReportFailure should run in
        // that same transaction.
        var reminder = connection.QuerySingleOrDefault<EventReminder>(@"
                SELECT r.* FROM public.""EventReminders"" r
                WHERE r.""Id"" = @ReminderId AND NOT r.""ReportCreated""
                  AND NOT EXISTS (SELECT 1 FROM public.""EventReminderRecipients"" p
                    WHERE p.""ReminderId"" = r.""Id"" AND p.""EmailStatus"" = 1)
                FOR UPDATE OF r SKIP LOCKED;", new { ReminderId = reminderId });

        if (reminder is not null)
        {
            // Recipients are ordered by ContactId, giving a stable order for the report.
            reminder.Recipients = connection.Query<EventReminderRecipient>(@"
                    SELECT * FROM public.""EventReminderRecipients"" WHERE ""ReminderId"" = @ReminderId ORDER BY ""ContactId"";",
                new { ReminderId = reminderId }).ToList();
        }

        return reminder;
    }

    public void CompleteReport(long reminderId, ISessionContext session)
    {
        using var connection = GetConnection(session);
        connection.Execute(@"
                UPDATE public.""EventReminders"" SET ""ReportCreated"" = true
                WHERE ""Id"" = @ReminderId;", new { ReminderId = reminderId });
    }

    public int RegisterReportFailure(long reminderId, DateTime retryAt, ISessionContext session)
    {
        using var connection = GetConnection(session);
        // Returns the new attempt count, for example 3 after 2 earlier failures. When no row
        // matches, because the report was already created or the Id does not exist,
        // QuerySingleOrDefault yields 0.
        return connection.QuerySingleOrDefault<int>(@"
                UPDATE public.""EventReminders""
                SET ""ReportAttempts"" = ""ReportAttempts"" + 1, ""ReportRetryAt"" = @RetryAt
                WHERE ""Id"" = @ReminderId AND NOT ""ReportCreated""
                RETURNING ""ReportAttempts"";", new { ReminderId = reminderId, RetryAt = retryAt });
    }

    public bool IsSentRecently(long initiatorId, long eventId, DateTime occurrenceStart, TimeSpan interval,
        ISessionContext session)
    {
        var parameters = new
        {
            InitiatorId = initiatorId,
            EventId = eventId,
            OccurrenceStart = occurrenceStart,
            IntervalSeconds = interval.TotalSeconds,
            LockKey = $"{initiatorId}:{eventId}:{occurrenceStart:O}"
        };

        using var connection = GetConnection(session);
        // The key joins initiator, event and the round-trip ("O") form of the occurrence start, so
        // only callers with the same triple wait on each other. The transaction-scoped lock is
        // held until the session's transaction ends, so the check and a following Register must
        // share that transaction to stop duplicate reminders.
        connection.Execute(@"
                SELECT pg_advisory_xact_lock(hashtext('EventReminders'), hashtext(@LockKey));", parameters);

        // The window is measured back from the current UTC time. With a one-hour interval, only a
        // reminder created in the last 3600 seconds counts.
        return connection.ExecuteScalar<bool>(@"
                SELECT EXISTS (
                    SELECT 1
                    FROM public.""EventReminders"" reminder
                    WHERE reminder.""InitiatorId"" = @InitiatorId
                      AND reminder.""EventId"" = @EventId
                      AND reminder.""OccurrenceStart"" = @OccurrenceStart
                      AND reminder.""CreatedAt"" > timezone('utc', now()) - make_interval(secs => @IntervalSeconds));",
            parameters);
    }

    public int FailStuckRecipients(TimeSpan age, int limit, ISessionContext session)
    {
        using var connection = GetConnection(session);
        // Send items are picked only when they are older than age and not marked Sending within
        // the last five minutes, so mail still being sent is left alone. The failed CTE runs even
        // though nothing reads it, because PostgreSQL executes every data-modifying CTE. The count
        // is of deleted send items, not of updated recipients.
        return connection.ExecuteScalar<int>(@"
                WITH stuck AS (
                    SELECT item.""Id""
                    FROM public.""EventReminderRecipients"" recipient
                    JOIN public.""EmailMessageSendItems"" item ON item.""Id"" = recipient.""EmailSendItemId""
                    WHERE recipient.""EmailStatus"" = @InProgress
                      AND item.""Type"" = @EventReminder
                      AND item.""Timestamp"" < timezone('utc', now()) - make_interval(secs => @AgeSeconds)
                      AND NOT (item.""Status"" = @Sending
                        AND item.""StatusTimestamp"" >= timezone('utc', now()) - INTERVAL '5 minutes')
                    LIMIT @Limit
                    FOR UPDATE OF item SKIP LOCKED),
                deleted AS (
                    DELETE FROM public.""EmailMessageSendItems"" item
                    WHERE item.""Id"" IN (SELECT ""Id"" FROM stuck)
                    RETURNING item.""Id""),
                failed AS (
                    UPDATE public.""EventReminderRecipients"" recipient SET ""EmailStatus"" = @Failed
                    FROM deleted
                    WHERE recipient.""EmailSendItemId"" = deleted.""Id""
                      AND recipient.""EmailStatus"" = @InProgress)
                SELECT count(*) FROM deleted;",
            new
            {
                AgeSeconds = age.TotalSeconds,
                Limit = limit,
                InProgress = 1,
                EventReminder = 3,
                Sending = 7,
                Failed = 3
            });
    }

    public int FailOrphanedRecipients(int limit, ISessionContext session)
    {
        using var connection = GetConnection(session);
        // This catches in-progress recipients whose send item row no longer exists. Recipients are
        // matched on ReminderId and ContactId, and the returned value is the number of recipient
        // rows updated.
        return connection.Execute(@"
                WITH orphaned AS (
                    SELECT recipient.""ReminderId"", recipient.""ContactId""
                    FROM public.""EventReminderRecipients"" recipient
                    WHERE recipient.""EmailStatus"" = @InProgress
                      AND NOT EXISTS (SELECT 1 FROM public.""EmailMessageSendItems"" item
                        WHERE item.""Id"" = recipient.""EmailSendItemId"")
                    LIMIT @Limit
                    FOR UPDATE OF recipient SKIP LOCKED)
                UPDATE public.""EventReminderRecipients"" recipient SET ""EmailStatus"" = @Failed
                FROM orphaned
                WHERE recipient.""ReminderId"" = orphaned.""ReminderId""
                  AND recipient.""ContactId"" = orphaned.""ContactId""
                  AND recipient.""EmailStatus"" = @InProgress;",
            new
            {
                Limit = limit,
                InProgress = 1,
                Failed = 3
            });
    }
}

using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Notifications.Entities;

namespace Storage.Server.Dal.Notifications;

/// <summary>
/// Reminder e-mails sent for calendar events, their recipients and the report back to the sender.
/// </summary>
public interface IEventReminderRepository
{
    EventReminder Register(EventReminder reminder, ISessionContext session);

    void RegisterRecipients(List<EventReminderRecipient> recipients, ISessionContext session);

    void CompleteEmail(long sendItemId, EventReminderStatus status, ISessionContext session);

    /// <summary>
    /// Ids of reminders whose report is due, from startId on, at most limit.
    /// </summary>
    List<long> GetPendingReports(long startId, int limit, ISessionContext session);

    EventReminder? GetReportForUpdate(long reminderId, ISessionContext session);

    void CompleteReport(long reminderId, ISessionContext session);

    /// <summary>
    /// Records a failed report and when to retry; returns the number of failures so far.
    /// </summary>
    int RegisterReportFailure(long reminderId, DateTime retryAt, ISessionContext session);

    /// <summary>
    /// Whether the initiator already had a reminder sent for this occurrence within the interval.
    /// </summary>
    bool IsSentRecently(long initiatorId, long eventId, DateTime occurrenceStart, TimeSpan interval, ISessionContext session);

    int FailStuckRecipients(TimeSpan age, int limit, ISessionContext session);

    int FailOrphanedRecipients(int limit, ISessionContext session);
}

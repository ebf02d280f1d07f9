using System.Collections.Generic;
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Notifications;

/// <summary>
/// Scheduled e-mail notifications of events ("EventNotifications"), unique by hash.
/// </summary>
public interface IEventNotificationRepository
{
    List<EventNotification> Save(List<EventNotification>? items);

    /// <summary>
    /// Saves a reminder; it starts Waiting and is reset to Waiting only when its date changes.
    /// </summary>
    EventNotification SaveReminderTask(EventNotification item);

    EventNotification? Get(string hash);

    void Delete(long id, EntityTypes entityTypes);

    void Delete(List<long> ids, EntityTypes entityTypes);

    /// <summary>
    /// Due notifications (date not later than now) in the given status.
    /// </summary>
    List<EventNotification> GetNotifications(EventNotificationStatus status);

    /// <summary>
    /// Reads and locks the row within the transaction.
    /// </summary>
    EventNotification? GetByIdForUpdate(long id, ITransactionalSessionContext transaction);

    void UpdateStatus(long id, EventNotificationStatus status);

    void UpdateStatuses(List<long> ids, EventNotificationStatus status);
}

using System.Collections.Generic;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Dal.Notifications;

/// <summary>
/// Reminders that users set on calendar events.
/// </summary>
public interface IUserEventNotificationsRepository
{
    void Save(List<UserEventNotification> notifications);

    /// <summary>
    /// Reminders of the owner on the events; with addFromSettings the owner's default reminders
    /// are added for events that have none.
    /// </summary>
    List<UserEventNotification> GetByEvent(List<long> eventsIds, long ownerId, bool addFromSettings, ISessionContext sessionContext = null);

    List<UserEventNotification> GetByEvent(List<long> eventsIds, bool addFromSettings, ISessionContext sessionContext = null);

    List<UserEventNotification> GetFromSettings(List<long> eventIds, long ownerId, ISessionContext sessionContext = null);

    UserEventNotification Get(long id);

    /// <summary>
    /// Reads and locks the row within the transaction.
    /// </summary>
    UserEventNotification GetByIdForUpdate(long id, ITransactionalSessionContext transaction);

    List<UserEventNotification> Ongoing(ISessionContext sessionContext = null);

    void DeleteById(List<long> ids);

    void DeleteByEvents(List<long> eventIds, ISessionContext sessionContext = null);

    void DeleteByEvents(List<long> eventIds, long ownerId, ISessionContext sessionContext = null);

    void UpdateStatus(List<long> ids, UserEventNotificationStatus status, ISessionContext sessionContext = null);

    void Update(UserEventNotification notification, ISessionContext sessionContext = null);
}

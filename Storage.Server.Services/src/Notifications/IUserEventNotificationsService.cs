/*
 * Contract for per-user event notifications: processing save requests within a caller-supplied
 * ISessionContext, a parameterless Notify, updating recurring ones, and copying or creating them
 * from events and settings.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Notifications.Entities;

namespace Storage.Server.Services.Notifications;

public interface IUserEventNotificationsService
{
    /// <summary>
    /// The session context comes from the caller rather than being opened here, and bIsNewEvent
    /// defaults to false when omitted.
    /// </summary>
    void Process(SaveUserEventNotificationsRequest request, ISessionContext dbContext, bool bIsNewEvent=false);
    void Notify();
    /// <summary>
    /// Returns a bool for the given list of events and notification.
    /// </summary>
    bool UpdateRecurring(List<EventDataModel> events, UserEventNotification notification);
    void CopyFromEvent(EventDetail from, EventDetail to, User user);

    void CreateFromSettings(User user, EventDetail eventModel);
    void UpdateFromCalendarSettings(User user, List<UserEventNotification> calendarNotificationsIds, EventDetailShortInfo eventInfo);
}

/*
 * Sends calendar event notifications: reminders, invitations, updates, cancellations and attendee
 * reactions. Most methods take an ISessionContext for database access. The event-based
 * SendReaction overload and SendReactionToBell take an EventModificationSession instead.
 */
using DevGroup.iCalendar;
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Dal;

namespace Storage.Server.Services.Events;

/// <summary>
///     Служба уведомлений событий календаря
/// </summary>
public interface ICalendarEventNotificationDispatcher
{
    /// <summary>
    ///     Отправить напоминание о событии
    /// </summary>
    /// <param name="request">Запрос на уведомление о событии по расписанию</param>
    /// <param name="user">Пользователь, для которого готовится отчет</param>
    void SendReminder(SendEventReminderRequest request, User user, ISessionContext dbContext);

    /// <summary>
    /// Takes only a session, with no request or user.
    /// </summary>
    void ProcessReminderReports(ISessionContext session);
    void SendInvitation(EventDetail eventDetail, List<EventParticipant> participants, User calendarOwner, ISessionContext dbContext);
    /// <summary>
    /// The original event is passed alongside the edited eventDetail. modifierUser is optional and
    /// defaults to null.
    /// </summary>
    void SendUpdate(EventDetail eventDetail, EventDetail original, List<EventParticipant> participants, User calendarOwner, ISessionContext dbContext, User modifierUser = null);
    /// <summary>
    /// This overload works from response data; the next one works from an event, a contact id and a
    /// nullable recurrenceId.
    /// </summary>
    void SendReaction(EventResponseData eventResponseData, AttendingType reaction, ISessionContext dbContext);
    void SendReaction(EventDetail eventDetail, long contactId, AttendingType type, EventModificationSession session, DateTime? recurrenceId);
    /// <summary>
    /// reactionStartDate is nullable, and the session argument comes last.
    /// </summary>
    void SendReactionToBell(EventDetail eventDetail, long contactId, AttendingType type, DateTime? reactionStartDate, EventModificationSession session);
    /// <summary>
    /// Takes the participant list and the user together with the ISessionContext, in the same way
    /// as SendInvitation.
    /// </summary>
    void SendCancellation(EventDetail eventDetail, List<EventParticipant> participants, User user, ISessionContext dbContext);

}

/*
 * Builds the read-side view of a calendar event for one user and supplies helpers for the rest of
 * EventService. GetEventOriginals loads the event, resolves its owner, follows a link to its
 * original, and picks an access level: the smaller, by enum order, of calendar access and
 * event-derived access. GetEventViewModel opens its own session and checks a recurring occurrence
 * date. It then returns either a stripped card or the mapped model enriched with positions,
 * attendance, notifications and counter-proposals. Other helpers derive participant attendance and
 * access, load an event with its original and attendees, save a one-hour recurrence exception, and
 * record user actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Utilities;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Impl.Files;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Events;

public sealed partial class EventService : IEventService
{
    /// <summary>
    /// Loads the event and resolves the effective owner and access for currentUser, throwing
    /// NotFound or NotAcceptable when the event, its calendar, its owner or the owner's contact is
    /// missing. Access starts at Full and is only lowered; the result is always the smaller of
    /// calendar access and event-derived access. For example, if the calendar grants Full but the
    /// original's participant entry for the owner's contact holds Read, the result is Read.
    /// </summary>
    private EventOriginals GetEventOriginals(long eventId, User currentUser, ISessionContext dbContext)
    {
        var eventDetails = _eventRepository.GetEvent(eventId, dbContext);
        // Event-derived access; the branches below only ever replace it with a participant's
        // access or with Read.
        var accessType = AccessType.Full;
        if (eventDetails is null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Event {eventId} not found");
        }

        var eventAccessType = AccessType.Full;
        // The owner stays the current user when they own the event; only for foreign events is the
        // real owner loaded.
        User eventOwner = currentUser;
        if (currentUser.Id != eventDetails.OwnerId)
        {
            // A private event seen by a non-owner is denied outright when it is a link to another
            // event, or when it has a creator other than the viewer. This return skips the owner
            // and contact checks below.
            if (eventDetails.IsPrivate && (eventDetails.OriginalId > 0 || (eventDetails.CreatorId is not null &&
                                           currentUser.Id != eventDetails.CreatorId)))
            {
                eventAccessType = AccessType.Deny;
                return new EventOriginals(eventDetails, eventOwner,
                    eventAccessType < accessType ? eventAccessType : accessType);
            }
            else
            {
                var calendar = _calendarRepository.Get(eventDetails.CalendarId, dbContext);
                if (calendar is null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Calendar {eventDetails.CalendarId} not found");
                }

                // A non-owner's access comes from their rights on the event's calendar.
                eventAccessType = _calendarService.GetAccessType(calendar, currentUser);
                eventOwner = _userService.Get(eventDetails.OwnerId, false);
                if (eventOwner is null)
                {
                    throw new ApiException(ApiStatusCode.NotFound,
                        $"Owner {eventDetails.OwnerId} for event {eventId} not found");
                }
            }
        }

        // The owner's contact is needed below to match participants and the organizer, so an owner
        // without one is rejected.
        if (eventOwner.ContactId is null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable,
                $"User {eventOwner.Id} does not have ContactId");
        }

        // A positive OriginalId marks this event as a link whose participants and access come from
        // the original event.
        if (eventDetails.OriginalId > 00)
        {
            // A counter-proposal copy is returned for the current user as Client, capped by the
            // calendar access, without loading the original.
            if (eventDetails.Status == EventStatus.CounterProposal)
            {
                return new EventOriginals(eventDetails, currentUser, eventAccessType < AccessType.Read ? eventAccessType : AccessType.Read);
            }

            eventDetails.OriginalDetail = _eventRepository.GetEvent(eventDetails.OriginalId, dbContext);
            if (eventDetails.OriginalDetail is null)
            {
                _logger.LogWarning(
                    "Оригинальное событие не найдено при открытии превью. EventId: {EventId}; OriginalId: {OriginalId}; UserId: {UserId}",
                    eventDetails.Id, eventDetails.OriginalId, currentUser.Id);

                // With the original gone, the link's own participants are loaded and access is
                // capped at Read, so the preview still opens.
                LoadParticipants(eventDetails, dbContext);
                var normalizedAccessType = eventAccessType < AccessType.Read ? eventAccessType : AccessType.Read;
                return new EventOriginals(eventDetails, eventOwner, normalizedAccessType);
            }

            LoadParticipants(eventDetails.OriginalDetail, dbContext);

            // If the owner's contact is not among the original's participants, accessType stays
            // Full and only the calendar access limits the result; a missing participant list
            // yields Read.
            if (eventDetails.OriginalDetail.Participants is not null)
            {
                var eventParticipant = eventDetails.OriginalDetail.Participants
                    .FirstOrDefault(x => x.EntityType == EntityTypes.Contact && x.EntityId == eventOwner.ContactId.Value);
                if (eventParticipant is not null)
                {
                    accessType = eventParticipant.AccessType;
                }
            }
            else
            {
                accessType = AccessType.Read;
            }
        }
        else
        {
            LoadParticipants(eventDetails, dbContext);
            // For a non-link event, an organizer other than the owner's contact turns the owner
            // into a guest with Read access.
            if (eventDetails.OrganizerId.HasValue && eventDetails.OrganizerId.Value != eventOwner.ContactId.Value)
            {
                accessType = AccessType.Read;
            }
        }

        var resultAccessType = eventAccessType < accessType ? eventAccessType : accessType;
        return new EventOriginals(eventDetails, eventOwner, resultAccessType);
    }

    /// <summary>
    /// Saves an exception for one occurrence of a recurring master, spanning one hour from the
    /// given time, and records the master's calendar on the session. Returns null without saving
    /// when the master has no recurrence rules.
    /// </summary>
    private EventException? CreateException(EventDetail master, DateTime exception, EventStatus status,
        EventModificationSession session)
    {
        if (master.Recurring is not null)
        {
            var result = new EventException
            {
                FromRecurringId = master.Recurring!.Id,
                OwnerId = session.EventOwner.Id,
                Status = status,
                StartDate = exception,
                EndDate = exception.AddHours(1)
            };

            _eventExceptionRepository.Save(result, session.DbContext);
            session.ChangeCalendar(master.CalendarId);

            return result;
        }

        return null;
    }

    private static string GenerateEventUid()
    {
        return Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Builds the event card for currentUser inside a session that is disposed on return. Data is
    /// read from the original when the event is a link; for recurring events the requested
    /// occurrence date is validated and written into the start dates before mapping.
    /// </summary>
    private EventDataModel GetEventViewModel(long eventId, DateTime? dateStart, User currentUser)
    {
        using var session = _sessionProvider.Get();
        var result = GetEventOriginals(eventId, currentUser, session);

        // For a link the original carries the recurrence, calendar and attendance, so @base is
        // used for those; otherwise it is the event itself.
        var @base = result.EventDetail.OriginalDetail ?? result.EventDetail;
        var eventContactId = ResolveAttendingContactId(result.EventDetail, currentUser, result.Owner, result.AccessType, false);
        // A recurring event has no single start, so the caller must name the occurrence to show.
        if (@base.Type != EventRecurringType.None)
        {
            if (!dateStart.HasValue)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable,
                    $"For recurring event {eventId} must specify show date");
            }

            if (@base.Recurring is null)
            {
                _logger.LogWarning(
                    "У повторяющегося события отсутствуют правила повтора при открытии превью. EventId: {EventId}; BaseEventId: {BaseEventId}; UserId: {UserId}; Date: {Date}",
                    eventId, @base.Id, currentUser.Id, dateStart.Value);
            }
            else
            {
                // All-day occurrences are matched at midnight, so the time part of the requested
                // date is dropped.
                if (@base.IsAllDay == true)
                {
                    dateStart = dateStart.Value.Date;
                }

                var found = false;
                // Only a two-day window around the requested date is expanded, and an occurrence
                // must equal it exactly. For example, requesting 10:30 for a series at 10:00 finds
                // nothing and throws NotFound.
                RecurrenceIterator.Iterate(@base,
                    @base.TimeZoneId is null ? null : _calendarService.GetTimeZonesById(@base.TimeZoneId.Value),
                    dateStart.Value.AddDays(-1), dateStart.Value.AddDays(1), time =>
                    {
                        if (time == dateStart)
                        {
                            found = true;
                        }
                    });

                if (!found)
                {
                    throw new ApiException(ApiStatusCode.NotFound,
                        $"For recurring event {eventId} not found recurring at {dateStart.Value}");
                }

                // When the recurrence rules are missing, only a warning is logged and the
                // requested date is still used as the start without validation.
                @base.StartDate = dateStart.Value;
            }

            result.EventDetail.StartDate = dateStart.Value;
        }

        var model = SanitizeEventModel(result.EventDetail.MapDetails());
        // A viewer without read rights, or with Deny, gets a card with private data removed,
        // carrying only the access level.
        if (!result.AccessType.HasRights(AccessType.Read) || result.AccessType == AccessType.Deny)
        {
            var simpleCard = RemovePrivateInformation(model);
            simpleCard.AccessType = result.AccessType;
            simpleCard.ParticipantInfo = new ShortParticipantModel { AccessType = result.AccessType };
            return simpleCard;
        }

        var eventCalendar = _calendarService.GetByIds(new[] { @base.CalendarId }).FirstOrDefault();
        
        var calendarAccessType = result.AccessType;
        if (eventCalendar is not null)
        {
            calendarAccessType = _calendarService.GetAccessType(eventCalendar, currentUser);
        }
        else
        {
            _logger.LogWarning(
                "Календарь не найден при открытии превью события. EventId: {EventId}; CalendarId: {CalendarId}; UserId: {UserId}",
                eventId, @base.CalendarId, currentUser.Id);
        }

        var eventAccessType = @base.AccessType ?? AccessType.None;
        // Takes the higher of the event's own access and the calendar access. When the event
        // access is null, the lifted comparison is false and the calendar access is used.
        var resultAccessType = @base.AccessType > calendarAccessType ? eventAccessType : calendarAccessType;

        model.ParticipantInfo = new ShortParticipantModel { AccessType = resultAccessType };

        if (model.Participants is not null)
        {
            // Positions are fetched in one call for all participants with a user; the first
            // position listed for a user is shown.
            var userPositions = _userPositionsService.GetPositions(model.Participants
                .Where(x => x.UserId is not null).Select(x => x.UserId!.Value).ToList());
            // Attendance is read for the base event across all contacts and matched per
            // participant below, so the list is scanned once per participant.
            var attendings = _attendingRepository.GetByEvents(new List<long> { @base.Id }, null,
                session);
            foreach (var participant in model.Participants)
            {
                if (participant.UserId is not null &&
                    userPositions.TryGetValue(participant.UserId.Value, out var positions))
                {
                    if (positions.Count > 0)
                        participant.Position = positions[0].Position;
                }

                // Reset first so a participant with no matching attendance shows None.
                participant.AttendingType = AttendingType.None;
                if (participant.ContactId is not null)
                {
                    EventAttending? findAttending = null;
                    foreach (var attending in attendings)
                    {
                        if (attending.ContactId == participant.ContactId!.Value)
                        {
                            // For a single event the first attendance row for the contact wins.
                            if (@base.Type == EventRecurringType.None)
                            {
                                participant.AttendingType = attending.Type;
                                participant.Description = attending.Description;
                                break;
                            }

                            // For a recurring event the latest attendance starting on or before
                            // the shown date wins. For example, rows starting on day 1 and day 8
                            // with the shown date on day 10 pick the day-8 row; on equal start
                            // dates the row found first is kept.
                            if (attending.StartDate is not null && dateStart is not null)
                            {
                                if (attending.StartDate.Value <= dateStart)
                                {
                                    if (findAttending is not null)
                                    {
                                        if (findAttending.StartDate!.Value >= attending.StartDate.Value)
                                        {
                                            continue;
                                        }
                                    }
                                    findAttending = attending;
                                    participant.AttendingType = findAttending.Type;
                                    participant.Description = findAttending.Description;
                                }
                            }
                        }
                    }

                    // The viewer's own attendance is copied into the summary when the participant
                    // is the contact resolved above.
                    if (participant.ContactId!.Value == eventContactId)
                    {
                        model.ParticipantInfo.AttendingType = participant.AttendingType;
                        model.ParticipantInfo.Description = participant.Description;
                    }
                }
            }
        }

        // Notifications are read for the requested event id and the current user, not for the
        // original.
        model.Notifications = _userEventNotificationsRepository.GetByEvent(new List<long> { eventId },
                currentUser.Id, true, session).Select(n => n.ToModel())
            .ToList();
        // An organizer sees every pending counter-proposal on the event; any other owner sees only
        // the pending ones from their own contact.
        if (result.Owner.ContactId is not null && result.EventDetail.OrganizerId is not null)
        {
            if (result.Owner.ContactId == result.EventDetail.OrganizerId.Value)
            {
                model.CounterProposals = _eventCounterProposalRepository.GetByEvent(result.EventDetail.Id, session)
                    .Where(x => x.Status == EventCounterStatus.Proposed)
                    .Select(x => new EventCounterProposalModel
                    {
                        ContactId = x.GuestContactId,
                        StartDateTime = x.ProposedStartDate,
                        EndDateTime = x.ProposedEndDate,
                        Comment = x.Comment
                    }).ToList();
            }
            else
            {
                model.CounterProposals = _eventCounterProposalRepository.GetByEvent(result.EventDetail.Id, session)
                    .Where(x => x.Status == EventCounterStatus.Proposed && x.GuestContactId == result.Owner.ContactId!.Value).Select(x => new EventCounterProposalModel
                    {
                        ContactId = x.GuestContactId,
                        StartDateTime = x.ProposedStartDate,
                        EndDateTime = x.ProposedEndDate,
                        Comment = x.Comment
                    }).ToList();
            }
        }

        return model;
    }
    
    /// <summary>
    /// Finds a contact's attendance in the loaded Attendees. Without a date, the first row for the
    /// contact is used. With a date, a row starting exactly on dateStart returns immediately, and a
    /// row starting on the event's start date serves as the fallback. For example, rows at the
    /// series start and at dateStart return the dateStart row; with only the series-start row, that
    /// row's type is returned.
    /// </summary>
    private static AttendingType GetParticipantAttendingType(EventDetail eventDetails, long contactId,
        DateTime? dateStart)
    {
        if (eventDetails.Attendees is not null)
        {
            if (dateStart is null)
            {
                var attendee = eventDetails.Attendees.FirstOrDefault(x => x.ContactId == contactId);
                if (attendee is not null)
                {
                    return attendee.Type;
                }
            }
            else
            {
                var result = AttendingType.None;
                foreach (var eventAttending in eventDetails.Attendees)
                {
                    if (eventAttending.ContactId == contactId)
                    {
                        if (eventAttending.StartDate is not null)
                        {
                            if (eventAttending.StartDate.Value == eventDetails.StartDate)
                            {
                                result = eventAttending.Type;
                            }
                            else if (eventAttending.StartDate.Value == dateStart.Value)
                            {
                                return eventAttending.Type;
                            }
                        }
                    }
                }

                return result;
            }
        }

        return AttendingType.None;
    }

    /// <summary>
    /// Derives a contact's access. For a link it is the access on the original's participant whose
    /// EntityId equals the contact, or None if not found. Otherwise the organizer gets Full, other
    /// contacts get Read, and an event without an organizer gives Full.
    /// </summary>
    private static AccessType GetParticipantAccessType(EventDetail eventDetails, long contactId)
    {
        var result = AccessType.None;
        if (eventDetails.OriginalDetail is not null)
        {
            var participant =
                eventDetails.OriginalDetail.Participants?.FirstOrDefault(x => x.EntityId == contactId);
            if (participant is not null)
            {
                result = participant.AccessType;
            }
        }
        else
        {
            if (eventDetails.OrganizerId is not null)
            {
                result = eventDetails.OrganizerId.Value == contactId ? AccessType.Full : AccessType.Read;
            }
            else
            {
                result = AccessType.Full;
            }
        }

        return result;
    }

    /// <summary>
    /// Loads an event and, for a link, its original, throwing NotAcceptable when the event itself
    /// is missing. A missing original is only logged. When requested, participants and attendees
    /// are loaded onto the original if present, else onto the event.
    /// </summary>
    private EventDetail? GetEvent(long eventId, ISessionContext session, bool loadParticipants)
    {
        var eventDetail = _eventRepository.GetEvent(eventId, session);
        if (eventDetail is null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Event {eventId} not found");
        }

        if (eventDetail.OriginalId > 0)
        {
            eventDetail.OriginalDetail = _eventRepository.GetEvent(eventDetail.OriginalId, session);
            if (eventDetail.OriginalDetail is null)
            {
                _logger.LogWarning("Original event {EventDetailsOriginalId} for event-link {EventId} not found",
                    eventDetail.OriginalId, eventId);
            }
        }


        if (loadParticipants)
        {
            var eventDetails = eventDetail.OriginalDetail ?? eventDetail;
            LoadParticipants(eventDetails, session);
            eventDetails.Attendees = _eventAttendingRepository.GetByEvents(new List<long> { eventDetails.Id }, null,
                session);
        }

        return eventDetail;
    }


    /// <summary>
    /// Records an add or share action for the event. Other action types save an entry with no
    /// payload, and nothing is saved when user is null. For sharing, ids are looked up as contacts
    /// and recorded with their full names.
    /// </summary>
    private void LogUserAction(User? user, EventDetail eventDetail, UserActionType actionType,
        List<long>? ids = null)
    {
        Services.UserActions.Entities.UserActionJsonBase? data = null;
        var context = user?.ApiContext;
        var customerId = user?.CustomerId;

        switch (actionType)
        {
            case UserActionType.AddEvent:
                data = new Services.UserActions.Entities.AddEventUserActionJson()
                {
                    Event = eventDetail,
                    Context = context,
                    CustomerId = customerId is null ? null : (long?)customerId
                };
                break;
            case UserActionType.EntityShareEvent:
                var users = _contactRepository.Get(ids, null);
                data = new Services.UserActions.Entities.EntityShareUserActionJson
                {
                    Entities = new List<Services.UserActions.Entities.UserActionEntity>
                    {
                        new(EntityTypes.Event)
                        {
                            Id = eventDetail.Id,
                            Name = eventDetail.Name
                        }
                    },
                    Users = users?.Select(x => new Services.UserActions.Entities.UserActionEntity(EntityTypes.User)
                    {
                        Id = x.Id,
                        Name = x.FullName
                    }).ToList(),
                    Context = context,
                    CustomerId = customerId is null ? null : (long?)customerId
                };
                break;
        }

        if (user is not null)
        {
            _userActionService.Save(new List<UserActionData>
            {
                new()
                {
                    Date = DateTime.UtcNow, EntityType = EntityTypes.Event, EntityId = eventDetail.Id,
                    UserId = user.Id, Type = actionType, CustomerId = user.CustomerId, Obj = data
                }
            });
        }
    }

    /// <summary>
    /// Immutable result of GetEventOriginals: the loaded event, with its original attached when it
    /// is a link, plus the resolved owner and effective access.
    /// </summary>
    private sealed class EventOriginals
    {
        public EventOriginals(EventDetail eventDetail, User owner, AccessType accessType)
        {
            EventDetail = eventDetail;
            Owner = owner;
            AccessType = accessType;
        }

        public EventDetail EventDetail { get; }
        public User Owner { get; }
        public AccessType AccessType { get; }
    }

    /// <summary>
    /// Members are marked as used implicitly because they are only filled through init setters.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    private sealed class SearchDateRange
    {
        public DateTime StartDate { get; init; }
        public DateTime EndDate { get; init; }
    }
}

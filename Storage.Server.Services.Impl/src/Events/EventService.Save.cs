/*
 * Creates, edits, moves and copies calendar events, attaches and detaches document materials, and
 * checks who may act on an event. Both Save overloads first load the target calendar. They then
 * choose the organizer and the access level from calendar ownership or granted rights. Next they
 * open a session with NotifyChannels.All under the caller or the calendar owner, and hand the work
 * to CreateMasterEvent, UpdateMasterEvent, UpdateEventRecurrence or Move. Events with a positive
 * OriginalId are resolved to that original event for materials and updates. The public HasRights
 * loads the event and defers to a private overload for the calendar and participant rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Events;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Events;

/// <summary>
/// Сервис для работы с событиями.
/// </summary>
public sealed partial class EventService : IEventService
{
    /// <summary>
    /// Builds a day-aligned search window from optional request bounds, falling back to
    /// defaultRange only when both bounds are missing. EndDate is one day past the last requested
    /// day, so the whole final day is included.
    /// </summary>
    private static SearchDateRange CreateCustomSearchDateRange(
        SearchEventsRequest request,
        SearchDateRange defaultRange)
    {
        // Time of day is dropped from both bounds, so a bound given as day D at some hour is
        // treated as day D.
        var customDateFrom = request.DateFrom?.Date;
        var customDateTo = request.DateTo?.Date;

        // Reversed bounds are swapped rather than rejected. A request from day 20 to day 10
        // searches days 10 through 20.
        if (customDateFrom.HasValue && customDateTo.HasValue && customDateFrom.Value > customDateTo.Value)
        {
            (customDateFrom, customDateTo) = (customDateTo, customDateFrom);
        }

        // With only DateTo set to day D, the window runs from D minus one year to D plus one day.
        // With only DateFrom set to day D, it runs from D to D plus one year and one day.
        return new SearchDateRange
        {
            StartDate = customDateFrom
                ?? customDateTo?.AddYears(-1)
                ?? defaultRange.StartDate,
            EndDate = customDateTo?.AddDays(1)
                ?? customDateFrom?.AddYears(1).AddDays(1)
                ?? defaultRange.EndDate
        };
    }

    /// <summary>
    /// Shifts a UTC instant to the calendar's local clock by the fixed offset, plus one hour when
    /// the zone has a summer offset and the shifted time falls in summer. Example: offset 180, not
    /// summer, 10:00 UTC gives 13:00. In summer it gives 14:00.
    /// </summary>
    private static DateTime ToSearchLocalTime(DateTime utcDateTime, CalendarTimeZone? timeZone)
    {
        // Without a time zone the value comes back unchanged, keeping its original Kind.
        if (timeZone == null)
        {
            return utcDateTime;
        }

        var searchLocalDateTime = utcDateTime.AddMinutes(timeZone.UtcOffsetMinutes);
        // The summer test runs on the time already shifted by the base offset, before the extra
        // hour is added.
        if (timeZone.HasSummerOffset && searchLocalDateTime.IsSummerTime())
        {
            searchLocalDateTime = searchLocalDateTime.AddMinutes(60);
        }

        // The result is marked Unspecified because it is a local wall-clock value, not UTC.
        return DateTime.SpecifyKind(searchLocalDateTime, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Converts a local wall-clock time back to UTC, subtracting the base offset and, in summer,
    /// one more hour. Example: offset 180, summer, 14:00 local gives 10:00 UTC.
    /// </summary>
    private static DateTime ToSearchUtcTime(DateTime localDateTime, CalendarTimeZone? timeZone)
    {
        // Without a time zone the clock value is kept as is and only relabelled as UTC.
        if (timeZone == null)
        {
            return DateTime.SpecifyKind(localDateTime, DateTimeKind.Utc);
        }

        var offsetForUtc = timeZone.UtcOffsetMinutes;
        // Here the summer test runs on the local time itself, which already includes any summer
        // hour.
        if (timeZone.HasSummerOffset && localDateTime.IsSummerTime())
        {
            offsetForUtc += 60;
        }

        var searchUtcDateTime = localDateTime.AddMinutes(-offsetForUtc);

        return DateTime.SpecifyKind(searchUtcDateTime, DateTimeKind.Utc);
    }

    /// <summary>
    /// Returns the documents attached to an event, newest document id first, with document rights
    /// checked for the caller.
    /// </summary>
    public List<DocumentDataModel> GetMaterials(GetEventRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.EventId);

        var user = request.User;

        // HasRights uses Read by default and throws a NotFound ApiException when the event does
        // not exist. A missing event therefore never reaches the null check below through this
        // path.
        if (!HasRights(request.EventId.Value, user))
        {
            throw new InvalidOperationException("User does not have rights");
        }

        using var sessionContext = _sessionProvider.Get();
        var @event = _eventRepository.GetEvent(request.EventId.Value, sessionContext);

        if (@event == null)
        {
            return [];
        }

        // Materials are read from the original event when OriginalId is positive, so every event
        // linked to one original shares that original's material list.
        var originalEventId = @event.OriginalId > 0 ? @event.OriginalId : @event.Id;
        var materials = _eventRepository.GetMaterials(originalEventId, sessionContext);

        if (materials.FastAny() == false)
        {
            return [];
        }

        // NeedCheckRights is set so the document service receives the caller and is asked to apply
        // document rights, on top of the event-level check above.
        var documentRequest = new DocumentRequest
        {
            Ids = materials,
            User = user,
            NeedCheckRights = true,
            IsProcessingAction = true,
        };

        var documentsList = _documentService.GetDocuments(documentRequest);

        var documents = documentsList.OrderByDescending(x => x.Id).ToList();

        return documents;
    }

    /// <summary>
    /// Get all categories for the caller's user.
    /// </summary>
    public List<EventCategoryDataModel> GetCategories(GetEventRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Categories are looked up by the caller's user id and each stored category is mapped to
        // its data model.
        return _categoryRepository.Get(request.User.Id)
            .Select(category => category.Map())
            .ToList();
    }

    /// <summary>
    /// Persists the category and maps the same instance afterwards, so the returned model reflects
    /// the object as it stands after the repository call.
    /// </summary>
    public EventCategoryDataModel SaveCategory(EventCategory category)
    {
        _categoryRepository.Save(category);
        return category.Map();
    }

    /// <summary>
    /// Saves an event for the API caller. An Id of 0 creates a new event. Otherwise SaveType
    /// selects Move, Copy or an in-place update. The returned model is built from the request after
    /// it has been changed here.
    /// </summary>
    public EventDataModel Save(SaveEventRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var sessionContext = _sessionProvider.Get();

        // Here the session acts as the caller, not the calendar owner, and it is disposed when the
        // method ends.
        using var session = CreateSession(sessionContext, NotifyChannels.All, request.User, EventSourceType.Api);

        // StartDate is overwritten from Event.Date before any branch, so every create, copy, move
        // or update uses that date.
        request.Event.Details.StartDate = request.Event.Date;

        var calendar = _calendarRepository.Get(request.Event.Details.CalendarId, sessionContext);
        if (calendar == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Calendar {request.Event.Details.CalendarId} not found");
        }

        if (request.Event.Details.Id == 0)
        {
            // On creation the caller becomes the organizer when they own the calendar. A caller
            // with Owner rights on someone else's calendar creates the event with the calendar
            // owner as organizer and is recorded only as creator. Anyone else is refused.
            if (calendar.OwnerId == request.User.Id)
            {
                request.Event.Details.OrganizerId = request.User.Contact.Id;
            }
            else if (_accessRightsService.HasRights(calendar.Id, request.User, EntityTypes.Event, AccessType.Owner))
            {
                var owner = _userService.Get(calendar.OwnerId);
                request.Event.Details.OrganizerId = owner.Contact.Id;
                request.Event.Details.CreatorId = request.User.Id;
            }
            else
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User {request.User.Id} does not have access rights for calendar {calendar.Id}");
            }
            // A fresh UID is assigned before CreateMasterEvent, so the stored event never carries
            // a client-supplied UID.
            request.Event.Details.Uid = GenerateEventUid();
            CreateMasterEvent(request.Event.Details, session);

            // Notifications are processed after creation, so they receive the event object as
            // CreateMasterEvent left it.
            _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest
            {
                Notifications = request.Notifications,
                User = request.User,
                Event = request.Event.Details
            }, sessionContext);
        }
        else
        {
            // The trailing true is passed to GetEvent, and a null result is reported as NotFound.
            var model = GetEvent(request.Event.Details.Id, sessionContext, true);

            if (model == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Event {request.Event.Details.Id} not found");
            }

            if (request.User.ContactId.HasValue)
            {
                GetParticipantAccessType(model, request.User.ContactId.Value);
            }

            // Non-copy saves need Edit rights on the event. A copy needs only Read on the source
            // event, plus Edit on the target calendar unless the caller owns it.
            if (request.SaveType != EventSaveType.Copy
                && HasRights(request.Event.Details.Id, request.User, AccessType.Edit) == false)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User {request.User.Id} does not have access rights to event {request.Event.Details.Id}");
            }

            if (request.SaveType == EventSaveType.Copy
                && (HasRights(request.Event.Details.Id, request.User) == false
                    || (calendar.OwnerId != request.User.Id
                        && _calendarService.HasRightsCalendar(calendar.Id, request.User, AccessType.Edit) == false)))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User {request.User.Id} does not have access rights to event {request.Event.Details.Id}");
            }

            if (request.SaveType == EventSaveType.Move)
            {
                Move(model, request.Event.Details, request.Event.Details.DurationInSeconds, session);
            }
            else if (request.SaveType == EventSaveType.Copy)
            {
                // Materials are read while Details.Id still holds the source id. Resetting the id
                // first would look up materials for id 0.
                var materials = _eventRepository.GetMaterials(request.Event.Details.Id, sessionContext);
                request.Event.Details.HasMaterials = materials.Count > 0;

                // Clearing the id, UID and recurrence id makes CreateMasterEvent store a new
                // event, with the caller as organizer, rather than overwrite the source.
                request.Event.Details.Id = 0;
                request.Event.Details.Uid = GenerateEventUid();
                request.Event.Details.OrganizerId = request.User.Contact.Id;
                if (request.Event.Details.Recurring != null)
                {
                    request.Event.Details.Recurring.Id = 0;
                }
                CreateMasterEvent(request.Event.Details, session);

                // Materials are attached using the Id found on Details after CreateMasterEvent,
                // and then shared with the copy's participants.
                foreach (var material in materials)
                {
                    _eventRepository.AddMaterial(material, request.Event.Details.Id);
                }

                var participants = GetParticipantUsers(request.Event.Details.Id, sessionContext);
                ShareMaterialsWithParticipants(request.Event.Details.Id, materials, participants, request.User);

                if (request.Notifications?.Count > 0)
                {
                    foreach (var notification in request.Notifications)
                    {
                        // Notification ids are zeroed so the service receives them without the ids
                        // they had on the source event.
                        notification.Id = 0;
                    }

                    _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest
                    {
                        Notifications = request.Notifications,
                        User = request.User,
                        Event = request.Event.Details
                    }, sessionContext);
                }
            }
            else
            {
                // The organizer is always taken from the stored event, so an update cannot change
                // it through the request.
                request.Event.Details.OrganizerId = model.OrganizerId;

                // A stored RecurrenceDt routes the save to UpdateEventRecurrence. Otherwise the
                // event is updated as a master event.
                if (model.RecurrenceDt.HasValue)
                {
                    UpdateEventRecurrence(request.Event.Details, model, session);
                }
                else
                {
                    UpdateMasterEvent(request.Event.Details, model, session);
                }

                _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest
                {
                    Notifications = request.Notifications,
                    User = request.User,
                    Event = request.Event.Details
                }, sessionContext);
            }
        }

        return SanitizeEventModel(request.Event.Map());
    }

    /// <summary>
    /// Save event.
    /// </summary>
    /// <param name="request">Event data to save.</param>
    /// <returns>Saved event or exception.</returns>
    public EventDetail Save(SaveEventDetailRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var sessionContext = _sessionProvider.Get();

        // The actor session is set up before the calendar lookup, using the caller and the
        // submitted event data.
        CreateEventActorSession(request.CurrentUser, request.EventData, sessionContext);

        var calendar = _calendarRepository.Get(request.EventData.CalendarId, sessionContext);
        if (calendar == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Calendar {request.EventData.CalendarId} not found");
        }

        // The caller counts as the calendar owner with Owner access unless the calendar belongs to
        // someone else. In that case the real owner is loaded and the caller's access is looked
        // up, and anything below Read is refused.
        var calendarOwner = request.CurrentUser;
        User? participantUser = null;
        var calendarAccessType = AccessType.Owner;

        if (calendar.OwnerId != request.CurrentUser.Id)
        {
            calendarAccessType = _calendarService.GetAccessType(calendar, request.CurrentUser);

            if (calendarAccessType < AccessType.Read)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"User {request.CurrentUser.Id} do not have access to calendar {calendar.Id}");
            }

            calendarOwner = _userService.Get(calendar.OwnerId);

            if (calendarOwner == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Calendar owner {calendar.OwnerId} not found");
            }
        }

        if (request.EventData.Id == 0)
        {
            // Creating an event requires at least Edit access to the calendar.
            if ((int)calendarAccessType < (int)AccessType.Edit)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"User {request.CurrentUser.Id} do not have rights to create event in calendar {calendar.Id}");
            }

            // The calendar owner's contact becomes the organizer, while the caller is recorded as
            // creator.
            request.EventData.Uid = GenerateEventUid();
            request.EventData.CreatorId = request.CurrentUser.Id;
            request.EventData.OrganizerId = calendarOwner.Contact.Id;
            var organizerParticipant = request.EventData.Participants?.FirstOrDefault(x => x.EntityId == calendarOwner.Contact.Id);
            // When the organizer appears among the participants, that entry is raised to Owner.
            // Attendees is replaced by a single entry for the organizer, with AttendingType
            // defaulting to Required, and any attendees sent in the request are dropped.
            if (organizerParticipant != null)
            {
                organizerParticipant.AccessType = AccessType.Owner;
                EventAttending organizerAttending = new()
                {
                    Type = request.AttendingType ?? AttendingType.Required,
                    ContactId = organizerParticipant.EntityId
                };
                request.EventData.Attendees = [organizerAttending];
            }
            // Guarantees a non-null attendee list when the organizer is not among the
            // participants.
            request.EventData.Attendees ??= [];

            // The write session runs under the calendar owner's identity, even when another user
            // makes the request.
            using var session = CreateSession(sessionContext, NotifyChannels.All, calendarOwner, EventSourceType.Api);
            CreateMasterEvent(request.EventData, session);

            _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest
            {
                Notifications = request.Notifications,
                User = request.CurrentUser,
                Event = request.EventData
            }, sessionContext);
        }
        else
        {
            var eventModel = _eventRepository.GetEvent(request.EventData.Id, sessionContext);

            if (eventModel == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Event {request.EventData.Id} not found");
            }

            // A private event can be changed only by its owner or its creator. Calendar rights do
            // not override this.
            if (eventModel.IsPrivate && eventModel.OwnerId != request.CurrentUser.Id && eventModel.CreatorId != request.CurrentUser.Id)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Event {eventModel.Id} is private");
            }

            var model = eventModel;
            // When the event has a positive OriginalId, model switches to that original event,
            // which is used for materials and updates. A missing original is reported as
            // BadRequest.
            if (eventModel.OriginalId > 0)
            {
                model = _eventRepository.GetEvent(eventModel.OriginalId, sessionContext);
                if (model == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Original event {eventModel.OriginalId} not found");
                }
            }

            if (request.SaveType == EventSaveType.Copy)
            {
                // A copy needs Edit access to the request's calendar, which is where the new event
                // is created.
                if ((int)calendarAccessType < (int)AccessType.Edit)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"User {request.CurrentUser.Id} do not have rights for create event copy in calendar {eventModel.CalendarId}");
                }

                // Materials come from the original event, read before the ids on EventData are
                // reset.
                var materials = _eventRepository.GetMaterials(model.Id, sessionContext);
                request.EventData.HasMaterials = materials.Count > 0;

                request.EventData.Id = 0;
                request.EventData.Uid = GenerateEventUid();
                request.EventData.OrganizerId = calendarOwner.Contact.Id;
                request.EventData.CreatorId = request.CurrentUser.Id;
                if (request.EventData.Recurring != null)
                {
                    request.EventData.Recurring.Id = 0;
                }

                using var session = CreateSession(sessionContext, NotifyChannels.All, calendarOwner, EventSourceType.Api);
                CreateMasterEvent(request.EventData, session);

                foreach (var material in materials)
                {
                    // Materials and the participant lookup both use the creating session's
                    // DbContext, so they work in the same context that stored the copy.
                    _eventRepository.AddMaterial(material, request.EventData.Id, session.DbContext);
                }

                var participants = GetParticipantUsers(request.EventData.Id, session.DbContext);
                ShareMaterialsWithParticipants(request.EventData.Id, materials, participants, request.CurrentUser);

                if (request.Notifications?.Count > 0)
                {
                    foreach (var notification in request.Notifications)
                    {
                        notification.Id = 0;
                    }

                    _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest
                    {
                        Notifications = request.Notifications,
                        User = request.CurrentUser,
                        Event = request.EventData
                    }, sessionContext);
                }

                // Copy returns here, so the update and move rules below never apply to it.
                return request.EventData;
            }

            var participantTag = request.CurrentUser.ContactId;
            var calendarAccessTypeForSave = calendarAccessType;

            // For an event with a positive OriginalId, the effective access may be lowered below
            // the calendar level: when calendar access is under Edit, it comes from the original's
            // AccessType or from the calendar owner's participant entry, and defaults to None.
            if (eventModel.OriginalId > 0)
            {
                if ((int)calendarAccessType < (int)AccessType.Edit)
                {
                    if (model.AccessType != null)
                    {
                        calendarAccessTypeForSave = model.AccessType.Value;
                    }
                    else
                    {
                        var paticipants = _eventRepository.GetParticipants(model.Id, sessionContext);
                        // calendarOwner still refers to the request calendar's owner at this
                        // point. It is replaced below, so this lookup must stay before the
                        // reassignment.
                        var participant = paticipants.FirstOrDefault(x => x.EntityId == calendarOwner.Contact.Id);
                        calendarAccessTypeForSave = participant?.AccessType ?? AccessType.None;
                    }
                }

                // When the caller lists their own contact as a participant, they are passed to the
                // session as the participant user.
                if (request.EventData.Participants?.Exists(p => p.EntityId == participantTag) == true)
                {
                    participantUser = request.CurrentUser;
                }

                // From here on, the session and the save use the original event's owner and
                // calendar, whatever calendar the request named.
                calendarOwner = _userService.Get(model.OwnerId);

                if (calendarOwner == null)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, $"Calendar owner {model.OwnerId} not found");
                }
                request.EventData.CalendarId = model.CalendarId;
            }

            using var save = CreateSession(sessionContext, NotifyChannels.All, calendarOwner, EventSourceType.Api, participantUser);

            if (request.SaveType == EventSaveType.Move)
            {
                // Moving needs Edit both at calendar level and at the effective level. For events
                // without a positive OriginalId the two values are equal.
                if ((int)calendarAccessTypeForSave < (int)AccessType.Edit
                    || (int)calendarAccessType < (int)AccessType.Edit)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"User {request.CurrentUser.Id} do not have rights for move event {model.Id} in calendar {model.CalendarId}");
                }

                Move(model, request.EventData, request.EventData.DurationInSeconds, save);
            }
            else
            {
                // Notifications are saved before the rights test and with an extra false argument.
                // A caller below Edit on either value gets only this step: the event itself is
                // left unchanged and no exception is raised.
                _userEventNotificationsService.Process(new SaveUserEventNotificationsRequest
                {
                    Notifications = request.Notifications,
                    User = request.CurrentUser,
                    Event = request.EventData
                }, sessionContext, false);
                if ((int)calendarAccessType >= (int)AccessType.Edit && (int)calendarAccessTypeForSave >= (int)AccessType.Edit)
                {
                    if (model.RecurrenceDt.HasValue)
                    {
                        UpdateEventRecurrence(request.EventData, model, save);
                    }
                    else
                    {
                        UpdateMasterEvent(request.EventData, model, save);
                    }
                }
            }
        }

        return request.EventData;
    }

    /// <summary>
    /// Add material from event.
    /// </summary>
    /// <param name="request">Request.</param>
    /// <exception cref="ApiException">Exception.</exception>
    public void AddMaterial(AddEventMaterialModelRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (HasRights(request.EventId, request.User, AccessType.Edit) == false)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have rights to event {request.EventId}");
        }

        // HasRightsToDocuments is asked about this single document, and a non-empty result counts
        // as access.
        bool hasRights = _documentService.HasRightsToDocuments(
            request.User,
            AccessType.Read,
            [request.DocumentId]).FastAny();

        if (hasRights == false)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access to document {request.DocumentId}");
        }

        var @event = _eventRepository.GetEvent(request.EventId);

        if (@event == null)
        {
            throw new InvalidOperationException($"Event id not found {request.EventId} or you do not have access right");
        }

        // The has-materials flag is set before the link is added, and the document is then shared
        // with the event's participants.
        _eventRepository.UpdateHasMaterial(@event.Id, true);
        _eventRepository.AddMaterial(request.DocumentId, @event.Id);

        // No session context is passed here.
        var participants = GetParticipantUsers(@event.Id, null);
        ShareMaterialsWithParticipants(@event.Id, [request.DocumentId], participants, request.User);
    }

    /// <summary>
    /// Detaches a document from an event. Unlike adding, this needs Edit rights on the document as
    /// well as on the event.
    /// </summary>
    public void RemoveMaterial(AddEventMaterialModelRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (HasRights(request.EventId, request.User, AccessType.Edit) == false)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "User does not have rights");
        }

        var @event = _eventRepository.GetEvent(request.EventId);

        if (@event == null)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Event id not found {request.EventId} or you do not have access right");
        }

        bool hasRights = _documentService.HasRightsToDocuments(
            request.User,
            AccessType.Edit,
            [request.DocumentId]).FastAny();

        if (hasRights == false)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access to document {request.DocumentId}");
        }

        var removeResult = _eventRepository.DeleteMaterial(request.DocumentId, @event.Id);

        // The flag is written only when DeleteMaterial returns false, and then it is set to false.
        // A true result leaves it as it was.
        if (removeResult == false)
        {
            _eventRepository.UpdateHasMaterial(@event.Id, removeResult);
        }
    }

    /// <summary>
    /// Rights are checked in order: event owner, calendar owner, listed participant (only when the
    /// level asked for is at least View and below Edit, and only with a participant type set), and finally
    /// calendar-level rights. A missing calendar throws and does not return false.
    /// </summary>
    private bool HasRights(EventDetail @event, User user, AccessType accessType)
    {
        ArgumentNullException.ThrowIfNull(@event);
        ArgumentNullException.ThrowIfNull(user);

        if (@event.OwnerId == user.Id)
        {
            return true;
        }

        var calendarId = @event.CalendarId;
        var calendar = _calendarRepository.Get(calendarId);
        if (calendar == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Calendar not found {calendarId}");
        }

        // Calendar owner implicitly owns every event inside it.
        if (calendar.OwnerId == user.Id)
        {
            return true;
        }

        // Only contact-type participant entries matching the user's ContactId count. A request for
        // Edit or higher always skips this block and depends solely on calendar rights.
        if (@event.HasParticipant && accessType >= AccessType.View && accessType < AccessType.Edit)
        {
            var participants = _eventRepository.GetParticipants(@event.Id).Any(x => x.EntityType == EntityTypes.Contact && x.EntityId == user.ContactId);
            if (participants)
            {
                return true;
            }
        }

        var hasRightsCalendar = _calendarService.HasRightsCalendar(calendarId, user, accessType);

        return hasRightsCalendar;
    }

    /// <summary>
    /// Change event owner
    /// </summary>
    /// <param name="userId">Id new owner.</param>
    /// <param name="eventId">Event id.</param>
    /// <param name="user">Current user.</param>
    /// <exception cref="ApiException">Condition.</exception>
    public void ChangeOwner(long userId, long eventId, User user)
    {
        using var sessionContext = _sessionProvider.Get();
        var hasRights = HasRights(eventId, user, AccessType.Owner);
        if (hasRights == false)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have access rights to event {eventId}");
        }

        var newUser = _userService.GetByIds([userId]).FirstOrDefault();
        if (newUser == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"User not found {userId}");
        }

        // The target calendar is the new owner's main calendar, looked up in the session opened
        // above.
        var calendar = _calendarService.GetMain(newUser, sessionContext);
        _eventRepository.ChangeOwner(calendar.Id, eventId, userId);
    }

    /// <summary>
    /// Moves an event to another calendar. It needs Edit rights on the event and on the destination
    /// calendar, and nothing further is checked on the source calendar.
    /// </summary>
    public void ChangeCalendar(long calendarId, long eventId, User user)
    {
        if (HasRights(eventId, user, AccessType.Edit) == false)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access rights to Event id {eventId}");
        }

        if (_calendarService.HasRightsCalendar(calendarId, user, AccessType.Edit) == false)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access rights to calendarId {calendarId}");
        }

        _eventRepository.ChangeCalendar(calendarId, eventId);
    }

    /// <summary>
    /// Rights default to Read. A missing event throws a NotFound ApiException instead of returning
    /// false, so callers see a missing event as an error.
    /// </summary>
    public bool HasRights(long eventId, User user, AccessType accessType = AccessType.Read)
    {
        ArgumentNullException.ThrowIfNull(user);

        var eventDetails = _eventRepository.GetEvent(eventId);
        if (eventDetails == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"User does not have rights because Event not found {eventId}");
        }

        // The event owner is accepted here without loading the calendar. Every other user goes
        // through the private overload, which throws if the event's calendar is missing.
        if (eventDetails.OwnerId == user.Id)
        {
            return true;
        }

        return HasRights(eventDetails, user, accessType);
    }
}

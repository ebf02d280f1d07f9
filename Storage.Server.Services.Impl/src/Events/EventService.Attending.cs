using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Services.Impl.Events;

public sealed partial class EventService
{
    /// <summary>
    /// Stores a contact's response to an event (the body of the older EventService.FreeBusy.OtherVersion.cs
    /// SaveAttending). sendReaction tells whether a response was stored, so the caller sends the
    /// reaction to the organizer; an unchanged response stores nothing and sends none.
    /// </summary>
    private EventAttending SaveAttending(
        EventDetail eventDetail,
        long contactId,
        EventAttending attending,
        EventModificationSession session,
        out bool sendReaction)
    {
        sendReaction = false;
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(eventDetail);
        ArgumentNullException.ThrowIfNull(attending);

        // Attendance rows are stored against the base event, so responses to any occurrence of a
        // series share one lookup.
        var eventId = eventDetail.GetBaseEventId();
        // A missing start or one before the event start is clamped to the event start.
        if (!attending.StartDate.HasValue || attending.StartDate < eventDetail.StartDate)
        {
            attending.StartDate = eventDetail.StartDate;
        }

        var entities = _attendingRepository.GetByEvents([eventId], contactId, session.DbContext);
        EventAttending? existingAttending = null;
        // A single event keeps at most one attendance row per contact: the one matching the start,
        // otherwise the first, and the rest are deleted.
        if (eventDetail.Type == EventRecurringType.OneTime)
        {
            attending.EndDate = eventDetail.StartDate.AddHours(1);
            if (entities.Count > 0)
            {
                existingAttending = entities.FirstOrDefault(x => x.StartDate.HasValue && x.StartDate.Value == attending.StartDate!.Value) ?? entities[0];
                foreach (var item in entities)
                {
                    if (item.Id != existingAttending.Id)
                    {
                        _attendingRepository.Delete(item.Id, contactId, session.DbContext);
                    }
                }
            }
        }
        else
        {
            EventAttending? nullStartAttending = null;
            EventAttending? attendingStartAttending = null;

            foreach (var item in entities)
            {
                if (!item.StartDate.HasValue)
                {
                    nullStartAttending ??= item;
                }
                else if (item.StartDate.Value == attending.StartDate!.Value)
                {
                    attendingStartAttending ??= item;
                }
            }

            // For a series, a row for the exact start is reused first, then a row with no start.
            existingAttending = attendingStartAttending ?? nullStartAttending;

            // With an end date only rows at the same start or without a start are replaced. With
            // an open end, later open-ended rows are also removed because the new response covers
            // them.
            if (attending.EndDate.HasValue)
            {
                foreach (var item in entities)
                {
                    if (existingAttending != null && item.Id == existingAttending.Id)
                    {
                        continue;
                    }

                    var removeItem = false;
                    if (!item.StartDate.HasValue || item.StartDate.Value == attending.StartDate!.Value)
                    {
                        removeItem = true;
                    }

                    if (removeItem)
                    {
                        _attendingRepository.Delete(item.Id, contactId, session.DbContext);
                    }
                }
            }
            else
            {
                foreach (var item in entities)
                {
                    if (existingAttending != null && item.Id == existingAttending.Id)
                    {
                        continue;
                    }

                    var removeItem = false;
                    if (!item.StartDate.HasValue || item.StartDate.Value == attending.StartDate!.Value)
                    {
                        removeItem = true;
                    }
                    else if (item.StartDate.Value > attending.StartDate!.Value && !item.EndDate.HasValue)
                    {
                        removeItem = true;
                    }

                    if (removeItem)
                    {
                        _attendingRepository.Delete(item.Id, contactId, session.DbContext);
                    }
                }
            }
        }

        if (existingAttending is not null)
        {
            // An unchanged response returns early without touching timestamps or marking the
            // calendar updated.
            if (EventAttending.Equals(existingAttending, attending))
            {
                return existingAttending;
            }

            existingAttending.StartDate = attending.StartDate;
            existingAttending.EndDate = attending.EndDate;
            existingAttending.Type = attending.Type;
            existingAttending.Description = attending.Description;
        }
        else
        {
            existingAttending = attending;
            existingAttending.ContactId = contactId;
            existingAttending.EventId = eventId;
        }

        // The response time, the calendar's change mark and the event's response status are
        // updated together in the same session.
        eventDetail.ResponseTimestamp = _clock.UtcNow.UtcDateTime;
        _attendingRepository.Save(existingAttending, session.DbContext);
        sendReaction = true;
        _calendarRepository.Updated(eventDetail.CalendarId, session.DbContext);
        _eventRepository.UpdateResponseStatus(eventDetail, EventFields.ResponseTimestamp, session.DbContext);

        return attending;
    }
}

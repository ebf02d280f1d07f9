/*
 * Reconciles an event's stored recurrence exceptions and an attendee's participation with incoming
 * calendar data, leaving all persistence to an IEventService inside the caller's modification
 * session. Update pairs each incoming exception with an existing occurrence by recurrence date,
 * updates the pairs, creates the rest under the master event, then deletes whatever existing
 * occurrences were left unpaired. SaveAttendee turns an iCalendar participation status into an
 * AttendingType and saves the attendance record only when it is new or its type changed.
 */
using DevGroup.iCalendar;
using System;
using System.Collections.Generic;
using Storage.Server.Services.Events;
using Storage.Server.Contracts.Events;
using EventException = Storage.Server.Contracts.Events.EventException;

namespace Storage.Server.Services.Impl.Events
{
    public static class EventOperations
    {
        /// <summary>
        /// The caller's existed list is modified in place, since paired entries are set to null.
        /// masterEvent and session are not checked and are passed straight to the service.
        /// </summary>
        public static void Update(EventDetail group, List<EventDetail> existed, IEventService eventService, EventDetail masterEvent, EventModificationSession session)
        {
            if (existed == null)
                throw new ArgumentNullException(nameof(existed));

            if (eventService == null)
                throw new ArgumentNullException(nameof(eventService));

            if (group == null)
                throw new ArgumentNullException(nameof(group));

            // Add/update new occurrences
            if (group.Exceptions != null)
            {
                foreach (var e in group.Exceptions)
                {
                    var occurrence = e.Detail;
                    if (occurrence == null)
                        continue;

                    bool founded = false;
                    for (int i = 0; i < existed.Count; i++)
                    {
                        var existedOccurrence = existed[i];
                        if (existedOccurrence == null)
                            continue;

                        if (existedOccurrence.RecurrenceDt.HasValue)
                        {
                            // Dates must be exactly equal, and the first matching existing
                            // occurrence wins.
                            if (existedOccurrence.RecurrenceDt.Value == occurrence.RecurrenceDt.Value)
                            {
                                founded = true;
                                // Nulling the slot marks it as used, so no later exception can
                                // pair with it and the delete pass skips it. Example: existing
                                // occurrences at 10:00 and 11:00 with incoming exceptions at 10:00
                                // and 12:00 update 10:00, create 12:00 and delete 11:00.
                                existed[i] = null;
                                eventService.UpdateEventRecurrence(occurrence, existedOccurrence, session);
                                break;
                            }
                        }
                    }

                    if (!founded)
                    {
                        eventService.CreateEventRecurrence(masterEvent, occurrence, session);
                    }
                }
            }

            // Delete old occurrences
            foreach (var occurrence in existed)
            {
                if (occurrence == null)
                    continue;

                // Unpaired existing occurrences without a recurrence date are left alone.
                if (occurrence.RecurrenceDt.HasValue)
                {
                    eventService.DeleteEventRecurrence(existed, occurrence.RecurrenceDt.Value, session, true);
                }

            }
        }

        public static void SaveAttendee(EventDetail eventDetail, EventAttending eventAttending, Attendee attendee, long contactId, IEventService eventService, EventModificationSession session)
        {
            if (eventDetail == null)
                throw new ArgumentNullException(nameof(eventDetail));

            if (eventService == null)
                throw new ArgumentNullException(nameof(eventService));

            if (attendee == null)
                throw new ArgumentNullException(nameof(attendee));

            AttendingType type = AttendingType.None;

            // NeedsAction and any status not listed both map to None.
            switch (attendee.PartStat)
            {
                case DevGroup.iCalendar.Enums.AttendeePartStat.Accepted:
                    type = AttendingType.WillVisit;
                    break;
                case DevGroup.iCalendar.Enums.AttendeePartStat.InProgress:
                    type = AttendingType.Maybe;
                    break;
                case DevGroup.iCalendar.Enums.AttendeePartStat.Declined:
                    type = AttendingType.NotVisit;
                    break;
                case DevGroup.iCalendar.Enums.AttendeePartStat.NeedsAction:
                    type = AttendingType.None;
                    break;
                default:
                    type = AttendingType.None;
                    break;
            }

            if (eventAttending == null)
            {
                // A new record runs for one hour from the event's start.
                eventAttending = new EventAttending()
                {
                    EventId = eventDetail.Id,
                    ContactId = contactId,
                    StartDate = eventDetail.StartDate,
                    EndDate = eventDetail.StartDate.AddHours(1),
                    Type = type
                };
            }
            else
            {
                // When the mapped type is unchanged, nothing is saved and the service is not
                // called.
                if (eventAttending.Type == type)
                    return; //not changed

                eventAttending.Type = type;
            }

            // For a non-recurring event, an existing record that has no end date gets the same
            // one-hour default before saving.
            if (eventDetail.Type == EventRecurringType.None)
            {
                if (eventAttending.EndDate == null)
                {
                    eventAttending.EndDate = eventDetail.StartDate.AddHours(1);
                }
            }

            eventService.SaveAttending(eventDetail, contactId, eventAttending, session);
        }
    }
}

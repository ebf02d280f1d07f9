/*
 * Reads and saves an event's recurrence data by event id; Save takes a SaveEventRecurringOptions
 * value, Full or Date, and an optional session.
 */
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Events;

public interface IEventRecurringRepository
{
    EventRecurring Get(long eventId, ISessionContext? sessionContext = null);
    
    EventRecurring Save(EventRecurring data, SaveEventRecurringOptions options, ISessionContext? sessionContext = null);
}

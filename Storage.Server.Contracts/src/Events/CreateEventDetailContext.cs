/*
 * Carries the event details and participant lists used when an event is created; every member is a
 * plain settable property with no logic of its own.
 */
namespace Storage.Server.Contracts.Events;

public class CreateEventDetailContext
{
    public EventDetail Master { get; set; }

    public EventDetail Recurrence { get; set; }

    public bool IsRecurring { get; set; }

    public List<EventParticipant> Participants { get; set; }

    public List<EventParticipant> AddParticipants { get; set; }

    public List<EventParticipant> RemovedParticipants { get; set; }
}

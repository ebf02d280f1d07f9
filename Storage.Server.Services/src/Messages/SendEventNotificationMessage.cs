using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Services.Messages;

/// <summary>
/// Calendar event notifications to be sent (by e-mail and to the bell) for one user, published by
/// CalendarEventNotificationDispatcher. A reaction message (an attendee answered an invitation)
/// carries no events but the Reaction* values.
/// </summary>
public sealed class SendEventNotificationMessage
{
    public List<EventNotification> Events { get; set; }

    /// <summary>Owner of the calendar the events belong to.</summary>
    public User User { get; set; }

    /// <summary>Base (series) event id the attendee answered.</summary>
    public long? ReactionEventId { get; set; }

    /// <summary>Start of the occurrence answered, for a recurring event.</summary>
    public DateTime? ReactionStartDate { get; set; }

    public long? ReactionOrganizerContactId { get; set; }

    public long? ReactionAttendeeContactId { get; set; }

    public string ReactionAttendeeName { get; set; }

    public AttendingType? ReactionStatus { get; set; }

    /// <summary>Unique id of this reaction ("N" formatted Guid).</summary>
    public string ReactionId { get; set; }
}

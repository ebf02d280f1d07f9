/*
 * Links one entity of a given type to an event, with its visit answer, its access rights, and its
 * notification send status and time.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Contracts.Events;

public sealed class EventParticipant
{
    public long Id { get; set; }
    public long EventId { get; set; }
    public long EntityId { get; set; }
    public EntityTypes EntityType { get; set; }
    public VisitType? Visit { get; set; }
    public AccessType AccessType { get; set; }
    public EventNotifySendStatus NotifyStatus { get; set; }
    public DateTime? NotifyStatusTimestamp { get; set; }
}

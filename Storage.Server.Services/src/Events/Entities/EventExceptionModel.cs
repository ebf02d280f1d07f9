/*
 * Exception entry for an event: optional start, end and ToDate values, a status, a type and a save
 * mode. It holds both EventId and an Event object, and nothing here keeps the two in agreement.
 */
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Events.Entities;

public sealed class EventExceptionModel
{
    public long Id { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public DateTime? ToDate { get; set; }

    public long EventId { get; set; }

    public EventStatus Status { get; set; }

    public EventExceptionType Type { get; set; }

    public EventDataModel Event { get; set; }

    public EventSaveType SaveType { get; set; }
}

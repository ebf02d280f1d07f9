/*
 * Event summary: id, name, optional start and end, organizer, participants, attending type and a
 * short counter record.
 */
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Events.Entities;

public sealed class MessageLinkedEventModel
{
    public long Id { get; set; }

    public string Name { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public EventOrganizerModel Organizer { get; set; }

    public List<ParticipantModel> Participants { get; set; }

    public AttendingType AttendingType { get; set; }

    public EventCounterShort Counter { get; set; }
}

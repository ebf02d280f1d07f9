/*
 * Input for a counter-proposal: event id, acting user, proposed start and end, comment and source
 * type, with an optional message id and email-invite id.
 */
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Events.Entities;
public sealed class CreateEventCounterRequest
{
    public long EventId { get; set; }

    public User InteractiveUser { get; set; }

    public DateTime ProposedStartDate { get; set; }

    public DateTime ProposedEndDate { get; set; }

    public string Comment { get; set; }

    public EventSourceType SourceType { get; set; }

    public long? MessageId { get; set; }

    public long? EventEmailInviteId { get; set; }
}

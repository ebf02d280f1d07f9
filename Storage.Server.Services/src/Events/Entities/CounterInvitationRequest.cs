/*
 * Proposed start and end times with a comment; this class does not enforce their order.
 */
namespace Storage.Server.Services.Events.Entities;
public sealed class CounterInvitationRequest
{
    public DateTime ProposedStartDate { get; set; }

    public DateTime ProposedEndDate { get; set; }

    public string Comment { get; set; }
}

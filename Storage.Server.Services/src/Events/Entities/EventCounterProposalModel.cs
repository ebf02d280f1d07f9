/*
 * One proposed alternative time range with a comment, tied to a contact id.
 */
namespace Storage.Server.Services.Events.Entities;

public sealed class EventCounterProposalModel
{
    public DateTime StartDateTime { get; set; }

    public DateTime EndDateTime { get; set; }

    public string Comment { get; set; }

    public long ContactId { get; set; }
}

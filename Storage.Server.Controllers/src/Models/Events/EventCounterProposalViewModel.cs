/*
 * View of a guest's counter proposal for an event: the proposed start and end next to the original
 * ones, the guest's comment, the optional source message id, and an optional name and description.
 */
namespace Storage.Server.Controllers.Models.Events;

public class EventCounterProposalViewModel
{
	public long Id { get; set; }

	public long EventId { get; set; }

	public long GuestContactId { get; set; }

	public long? MessageId { get; set; }

	/// <summary>
	/// The proposed dates sit next to OriginalStartDate and OriginalEndDate, so both ranges can be
	/// shown together.
	/// </summary>
	public DateTime ProposedStartDate { get; set; }

	public DateTime ProposedEndDate { get; set; }

	public string Comment { get; set; } = null!;

	public DateTime OriginalStartDate { get; set; }

	public DateTime OriginalEndDate { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }
}

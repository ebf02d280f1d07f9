/*
 * Request body for restoring an event from a detail id, with an optional new start date.
 */
namespace Storage.Server.Controllers.Models.Events;

public sealed class RestoreEventRequestData
{
	public long DetailId { get; set; }

	public DateTime? NewStartDate { get; set; }
}

/*
 * Event query parameters: an optional date range, a test flag, a text query, calendar ids, paging
 * by offset and optional count, and sort order.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Controllers.Models.Events;

public sealed class GetEventRequestData
{
	public DateTime? StartDate { get; set; }

	public DateTime? EndDate { get; set; }

	public bool? IsTest { get; set; }

	public string? Query { get; set; }

	public List<long>? CalendarIds { get; set; }

	public int Offset { get; set; }

	/// <summary>
	/// Count is nullable while Offset defaults to 0, so omitting both asks for the start with no
	/// count set.
	/// </summary>
	public int? Count { get; set; }

	public SortMode Order { get; set; }
}

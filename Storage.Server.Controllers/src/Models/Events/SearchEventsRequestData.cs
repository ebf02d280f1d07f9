/*
 * Event search criteria: calendar scope with optional ids, a period preset or an explicit date
 * range with a time zone id, and text, participant, location and exclusion queries, plus paging
 * and an optional sort order.
 */
using Storage.Server.Contracts;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Controllers.Models.Events;

public sealed class SearchEventsRequestData
{
	public EventSearchCalendarScope CalendarScope { get; set; }

	public List<long>? CalendarIds { get; set; }

	/// <summary>
	/// The preset is nullable alongside DateFrom and DateTo, and this type does not decide which of
	/// them takes effect.
	/// </summary>
	public EventSearchPeriodPreset? PeriodPreset { get; set; }

	public int? TimeZoneId { get; set; }

	public DateTime? DateFrom { get; set; }

	public DateTime? DateTo { get; set; }

	public string? Text { get; set; }

	public string? ParticipantQuery { get; set; }

	public string? LocationQuery { get; set; }

	public string? ExcludeText { get; set; }

	public int Offset { get; set; }

	public int? Count { get; set; }

	public SortMode? Order { get; set; }
}

/*
 * Request body that sets list visibility for several calendars in one call, with one item per
 * calendar id.
 */
namespace Storage.Server.Controllers.Models.Calendars;

public sealed class BulkUpdateCalendarListVisibilityRequest
{
	public List<BulkUpdateCalendarListVisibilityItem> Items { get; set; } = null!;
}

public sealed class BulkUpdateCalendarListVisibilityItem
{
	public long CalendarId { get; set; }

	public bool IsHiddenInList { get; set; }
}

/*
 * Request body carrying the single hidden-from-list flag for one calendar.
 */
namespace Storage.Server.Controllers.Models.Calendars;

public sealed class UpdateCalendarListVisibilityRequest
{
	public bool IsHiddenInList { get; set; }
}

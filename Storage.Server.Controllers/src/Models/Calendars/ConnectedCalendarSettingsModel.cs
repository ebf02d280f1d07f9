/*
 * Describes a connected calendar for its settings view: title, provider, optional account email
 * and color, and whether it is hidden from the list or can be hidden.
 */
namespace Storage.Server.Controllers.Models.Calendars;

public sealed class ConnectedCalendarSettingsModel
{
	public long Id { get; set; }

	public string Title { get; set; } = null!;

	public string Provider { get; set; } = null!;

	public string? AccountEmail { get; set; }

	public string? Color { get; set; }

	public bool IsHiddenInList { get; set; }

	public bool CanHideFromList { get; set; }
}

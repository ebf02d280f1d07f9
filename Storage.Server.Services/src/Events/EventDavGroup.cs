/*
 * Groups a main EventDav and its recurrences under one Uid; Success starts true.
 */
using DevGroup.iCalendar.Components;

namespace Storage.Server.Services.Events;

public sealed class EventDavGroup(string uid)
{
	public bool Success { get; set; } = true;

	public string Uid { get; } = uid;

	public EventDav Main { get; set; }

	public List<EventDav> Recurrences { get; set; }
}

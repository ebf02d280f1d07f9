/*
 * Result of a CalDAV conversion: one main event detail, plus exception dates and recurrence
 * instances in two lists that start empty and cannot be reassigned.
 */
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Events;

public sealed class CalDavTransformationResult
{
	public EventSourceType SourceType { get; set; }

	public string Uid { get; set; }

	public EventDetail Main;

	public readonly List<DateTime> Exceptions = [];

	public readonly List<EventDetail> RecurrenceInstances = [];
}

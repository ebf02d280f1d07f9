/*
 * Busy-check input: contact ids, a start and end time, the acting user and an optional event id to
 * exclude.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Events.Entities;

public sealed class IsBusyRequest
{
	public List<long> ContactIds { get; set; }
	public DateTime StartDate    { get; set; }
	public DateTime EndDate      { get; set; }
	public User User             { get; set; }
	public long? ExcludeEventId  { get; set; }
}

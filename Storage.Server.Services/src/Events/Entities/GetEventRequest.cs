/*
 * Event query extending DateIntervalBase: the acting user, an optional single event id, calendar
 * ids, a text query, an optional interval type and length, Offset with optional Count for paging,
 * and a sort order.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Services.Events.Entities;

public sealed class GetEventRequest:DateIntervalBase
{
	public User User                       { get; set; }
	public long? EventId                   { get; set; }
	public List<long> CalendarIds          { get; set; }
	public string Query                    { get; set; }
	public EventIntervalType? IntervalType { get; set; }
	public long? Interval                  { get; set; }
    public int Offset                      { get; set; }
    public int? Count                      { get; set; }
    public SortMode Order { get; set; }
}

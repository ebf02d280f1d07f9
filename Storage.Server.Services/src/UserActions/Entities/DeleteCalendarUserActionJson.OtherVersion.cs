/*
 * Flat copy of a calendar's fields on a UserActionJsonBase payload. ImageId, TimezoneId and
 * Timestamp are nullable and may be absent, while unset value-type fields such as Id and OwnerId
 * stay zero.
 */
using System;
using Storage.Server.Contracts.Entities.Calendar;

namespace Storage.Server.Services.UserActions.Entities;

public sealed class DeleteCalendarUserActionJson : UserActionJsonBase
{
	public long Id { get; set; }
	public string Name { get; set; }
	public string ShortName { get; set; }
	public long? ImageId { get; set; }
	public string Color { get; set; }
	public string BackColor { get; set; }
	public long OwnerId { get; set; }
	public CalendarType Type { get; set; }
	public CalendarStatus Status { get; set; }
	public string Uid { get; set; }
	public long? TimezoneId { get; set; }
	public CalendarViewPeriod ViewPeriod { get; set; }
	public DateTime? Timestamp { get; set; }
	public string Url { get; set; }
}

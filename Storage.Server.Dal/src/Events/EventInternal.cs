/*
 * Holds one calendar event as a flat row of ids, owner, text, dates, recurrence, category, time
 * zone, flag and access data, with no logic of its own.
 */
using System;
using System.ComponentModel;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Events;

public sealed class EventInternal
{
    public int? CalendarTimeZoneId { get; set; }
    /// <summary>
    /// EventId, Id, DetailId and OriginalId are separate properties; nothing in this class derives
    /// one from another.
    /// </summary>
    public long EventId { get; set; }

    public long Id { get; set; }

    public long OwnerId { get; set; }

    public bool? IsAllDay { get; set; }

    public string Description { get; set; }

    public string Name { get; set; }

    public DateTime Date { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public int CalendarId { get; set; }

    public long DetailId { get; set; }

    public EventRecurringType Type { get; set; }

    public EventStatus Status { get; set; }

    /// <summary>
    /// DurationInSeconds and Hours, Minutes and Seconds are set independently. This class does not
    /// split 5400 seconds into 1, 30 and 0, nor add those parts back up.
    /// </summary>
    public long DurationInSeconds { get; set; }

    public string Address { get; set; }

    public long? GeoId { get; set; }

    public DateTime LastModificationDate { get; set; }

    public DateTime Timestamp { get; set; }

    /// <summary>
    /// IsFree is a nullable int rather than a bool, so it can hold null or values other than 0 and
    /// 1.
    /// </summary>
    public int? IsFree { get; set; }

    public bool IsPrivate { get; set; }

    public bool HasParticipant { get; set; }

    public bool HasMaterials { get; set; }

    public string ExternalId { get; set; }

    public string Uid { get; set; }

    /// <summary>
    /// RecurringId and the recurrence interval, day, month, week and weekday fields are nullable,
    /// so each one can be absent on its own.
    /// </summary>
    public long? RecurringId { get; set; }

    public int? RecurringInterval { get; set; }

    public int Hours { get; set; }

    public int Minutes { get; set; }

    public int Seconds { get; set; }

    public int? RecurringDayNumber { get; set; }

    public int? RecurringMonthNumber { get; set; }
    public int? RecurringWeekNumber { get; set; }

    public DaysOfWeek? RecurringDayOfWeek { get; set; }

    public int? Count { get; set; }

    public int? CategoryId { get; set; }
    public string CategoryName { get; set; }
    public int CategoryOrder { get; set; }
    public long? CategoryIconId { get; set; }
    public long? ParentId { get; set; }
    public int? TimeZoneId { get; set; }
    public int? EndTimeZoneId { get; set; }
    public int? OrganizerId { get; set; }
    public DateTime? RecurrenceDt { get; set; }

    public long OriginalId { get; set; }

    public AccessType AccessType { get; set; }
}

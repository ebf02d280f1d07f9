namespace Storage.Server.Contracts.Events;

/// <summary>
/// Recurrence rule of an event series; the time of day is kept in Hours, Minutes and Seconds.
/// </summary>
public sealed class EventRecurring : IEquatable<EventRecurring>
{
    public EventRecurring()
    {
        // A new rule defaults to 12:00:00 unless Hours is set.
        Hours = 12;
    }

    public long Id { get; set; }
    public DateTime? StartDate { get; set; }

    /// <summary>
    /// Default = null, to use this property set endDate before Int32.MaxValue date
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Interval between event occur (1-Each day, 2-Each second day, etc)
    /// </summary>
    public int? Interval { get; set; }

    public int Hours { get; set; }
    public int Minutes { get; set; }
    public int Seconds { get; set; }

    /// <summary>
    /// 1-Day, 2-Weekday, 3-Weekend day. For recurring OneTime - Day of month value must be 1-31.
    /// For recurring EachMonth - Day of month value must be 1-31. For EachYear - Day of month value must be 1-31.
    /// </summary>
    public int? DayNumber { get; set; }

    public int? MonthNumber { get; set; }
    public int? WeekNumber { get; set; }

    /// <summary>
    /// Count of occurrence events, default null - until endDate
    /// </summary>
    public int? Count { get; set; }

    public Storage.Server.Contracts.Entities.DaysOfWeek? DayOfWeek { get; set; }

    /// <summary>
    /// Id is not copied, so the clone counts as a new rule.
    /// </summary>
    public EventRecurring Clone()
    {
        return new EventRecurring
        {
            Count = Count,
            DayNumber = DayNumber,
            DayOfWeek = DayOfWeek,
            EndDate = EndDate,
            Interval = Interval,
            Hours = Hours,
            Minutes = Minutes,
            Seconds = Seconds,
            MonthNumber = MonthNumber,
            WeekNumber = WeekNumber,
            StartDate = StartDate,
        };
    }

    /// <summary>
    /// Id is left out of the comparison, so two rules differing only in Id
    /// compare equal. GetHashCode is not overridden, so these objects should not be used as
    /// dictionary keys expecting this equality.
    /// </summary>
    public bool Equals(EventRecurring other)
    {
        if (other == null)
            return false;

        return StartDate.Equals(other.StartDate) && EndDate.Equals(other.EndDate) &&
               Interval.Equals(other.Interval) && Hours.Equals(other.Hours) && Minutes.Equals(other.Minutes) &&
               Seconds.Equals(other.Seconds) && MonthNumber.Equals(other.MonthNumber) &&
               WeekNumber.Equals(other.WeekNumber) && Count.Equals(other.Count) && DayOfWeek.Equals(other.DayOfWeek) &&
               DayNumber.Equals(other.DayNumber);
    }
}

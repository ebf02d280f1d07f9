namespace Storage.Server.Contracts.Entities;

[Flags]
public enum DaysOfWeek
{
    /// <summary> No day. </summary>
    None = 0,

    /// <summary>
    /// Each flag bit matches the System.DayOfWeek number, so Sunday is 1 and Saturday is 64; Monday
    /// and Friday together give 34.
    /// </summary>
    Sunday = 1 << System.DayOfWeek.Sunday,
    Monday = 1 << System.DayOfWeek.Monday,
    Tuesday = 1 << System.DayOfWeek.Tuesday,
    Wednesday = 1 << System.DayOfWeek.Wednesday,
    Thursday = 1 << System.DayOfWeek.Thursday,
    Friday = 1 << System.DayOfWeek.Friday,
    Saturday = 1 << System.DayOfWeek.Saturday
}

public static class DaysOfWeekExt
{
    /// <summary> Является ли текущий день недели указанным днем </summary>
    /// <param name="dayOf">Текущий день недели</param> 
    /// <param name="flag">Маска дней недели</param>
    /// <returns>True - Текущий день недели попадает в маску дней недели, false - нет</returns>
    public static bool Is(this DayOfWeek dayOf, DaysOfWeek flag) => dayOf switch
    {
        DayOfWeek.Sunday => flag.HasFlag(DaysOfWeek.Sunday),
        DayOfWeek.Monday => flag.HasFlag(DaysOfWeek.Monday),
        DayOfWeek.Tuesday => flag.HasFlag(DaysOfWeek.Tuesday),
        DayOfWeek.Wednesday => flag.HasFlag(DaysOfWeek.Wednesday),
        DayOfWeek.Thursday => flag.HasFlag(DaysOfWeek.Thursday),
        DayOfWeek.Friday => flag.HasFlag(DaysOfWeek.Friday),
        DayOfWeek.Saturday => flag.HasFlag(DaysOfWeek.Saturday),
        _ => false
    };
}

namespace Storage.Server.Contracts.EnititiesEventsSubscription.Enums;

/// <summary>
/// Unknown is 0, so an unset monthly period matches no real position in the month.
/// </summary>
public enum MonthlyNotificationPeriods
{
    Unknown = 0,

    StartMonth = 1,
    MiddleMonth = 2,
    EndMonth = 3,

    /// <summary> Names used by EntityEventsNotificationDispatcher (another version): the start, middle and end of the
    /// month begin on days 1, 11 and 21 </summary>
    FirstDay = StartMonth,
    EleventhDay = MiddleMonth,
    TwentyFirstDay = EndMonth
}

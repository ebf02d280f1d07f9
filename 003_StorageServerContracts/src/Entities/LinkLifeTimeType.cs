namespace Storage.Server.Contracts.Entities
{
    /// <summary>
    /// Numbering jumps from 6 to 10. The values 7 to 9 are unassigned.
    /// </summary>
    public enum LinkLifeTimeType
    {
        SingleCall = 0,
        FiveMinutes = 1,
        OneHour = 2,
        Day = 3,
        Week = 4,
        Month = 5,
        Year = 6,
        Unlimited = 10,
        Internal = 11,
        SingleUnlimited = 12,
        TimeLimit = 13,
        HideUnlimited = 14,
        DsSingleCall = 15,

        /// <summary> The same as FiveMinutes (a "minute" link lives five minutes) </summary>
        Minute = FiveMinutes,

        /// <summary> The same as OneHour </summary>
        Hour = OneHour,

        /// <summary> The same as Unlimited </summary>
        Permanent = Unlimited,

        /// <summary> Marked for deletion; the next free number after DsSingleCall </summary>
        NearDelete = 16
    }
}

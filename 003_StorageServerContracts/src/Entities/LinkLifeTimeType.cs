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
        NearDelete = 16,

        /// <summary> A link to a business process task, addressed as "/link/{Uid}" (UserActionsHelper, another version); the next free number after NearDelete </summary>
        BusinessProcessTask = 17,

        /// <summary>A protected link, opened with share rights like an unlimited one (LinkService of 004).</summary>
        Protected = 18,

        /// <summary>A removed link (LinkService of 004).</summary>
        Removed = 19,

        /// <summary>A link with no lifetime set (LinkService of 004).</summary>
        None = 20,

        /// <summary>Lifetimes of external links that DocumentSessionService (004) refreshes along with Day..Year.</summary>
        ThreeYears = 21,
        FiveYears = 22,
        TenYears = 23,
        ThirtyDays = 24,
        SixMonths = 25,

        /// <summary>A link that lives as long as its entity (ProjectController of another version): the same as Unlimited.</summary>
        EntityLifeTime = Unlimited
    }
}

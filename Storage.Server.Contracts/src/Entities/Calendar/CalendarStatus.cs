namespace Storage.Server.Contracts.Entities.Calendar
{
    /// <summary>
    /// Deleted is negative, so a sign test separates removed calendars from InActive and Active.
    /// </summary>
    public enum CalendarStatus
    {
        /// <summary>
        /// Deleted
        /// </summary>
        Deleted = -1,

        /// <summary>
        /// InActive
        /// </summary>
        InActive = 0,

        /// <summary>
        /// Active
        /// </summary>
        Active = 1,

        /// <summary>Enabled; the same as Active.</summary>
        Enabled = Active,
    }
}

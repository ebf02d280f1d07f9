namespace Storage.Server.Contracts.Entities.Calendar
{
    /// <summary>
    /// UnknownValue (-1) is distinct from None (0) and represents a method that could not be
    /// recognised.
    /// </summary>
    public enum CalendarMethod
    {
        /// <summary>
        /// Undefined
        /// </summary>
        UnknownValue = -1,

        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Publish
        /// </summary>
        Publish = 1,

        /// <summary>
        /// Request
        /// </summary>
        Request = 2,

        /// <summary>
        /// Add
        /// </summary>
        Add = 3,

        /// <summary>
        /// Cancel
        /// </summary>
        Cancel = 4,

        /// <summary>
        /// DeclineCounter
        /// </summary>
        DeclineCounter = 5,

        /// <summary>
        /// Reply
        /// </summary>
        Reply = 6,

        /// <summary>
        /// Refresh
        /// </summary>
        Refresh = 7,

        /// <summary>
        /// Counter has no summary and is the last assigned value.
        /// </summary>
        Counter = 8
    }
}

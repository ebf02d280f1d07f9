namespace Storage.Server.Contracts.ServerSettings
{
    /// <summary>
    /// The numbers are ordinal codes, not day counts: FiveDays is 3.
    /// </summary>
    public enum ClearDirectoryNotifyPeriods
    {
        /// <summary>
        /// None (0) means no notification period is set.
        /// </summary>
        None = 0,

        /// <summary>
        /// День
        /// </summary>
        Day = 1,

        /// <summary>
        /// Трое суток 
        /// </summary>
        ThreeDays = 2,

        /// <summary>
        /// Пять суток
        /// </summary>
        FiveDays = 3,

        /// <summary>
        /// Неделя
        /// </summary>
        Week = 4,
    }
}

namespace Storage.Server.Contracts.ServerSettings
{
  
    /// <summary>
    /// Ordinal codes, not durations: Month is 3.
    /// </summary>
    public enum ClearDirectoryPeriods
    {
        /// <summary>
        /// None (0) means no clearing period.
        /// </summary>
        None = 0,

        /// <summary>
        /// Неделя
        /// </summary>
        Week = 1,

        /// <summary>
        /// Две недели
        /// </summary>
        TwoWeeks = 2,

        /// <summary>
        /// Месяц
        /// </summary>
        Month = 3,

        /// <summary>
        /// Два месяца
        /// </summary>
        TwoMonths = 4,

        /// <summary>
        /// Три месяца
        /// </summary>
        ThreeMonths = 5,
    }
}

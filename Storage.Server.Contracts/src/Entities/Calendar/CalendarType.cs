namespace Storage.Server.Contracts.Entities.Calendar
{
    /// <summary>
    /// Main is 0, so an unset calendar type reads as the main calendar.
    /// </summary>
    public enum CalendarType
    {
        /// <summary>
        /// Основной календарь
        /// </summary>
        Main = 0,

        /// <summary>
        /// Пользовательский календарь
        /// </summary>
        User = 1,

        /// <summary>
        /// Основной календарь на другом сервере (для федераты)
        /// </summary>
        ForeignMain = 2,

        /// <summary>Calendar imported from an Exchange server (ExchangeCalendarSyncService, 004); new value, the next free one.</summary>
        Exchange = 3,

        /// <summary>The user's default calendar; the same as Main.</summary>
        Default = Main,
    }
}

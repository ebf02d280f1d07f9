namespace Storage.Server.Dal.Calendars.Entities
{
    /// <summary>
    /// Per-calendar flag telling whether a calendar is hidden from the list.
    /// </summary>
    public sealed class CalendarListVisibilityItem
    {
        /// <summary>
        /// Идентификатор календаря
        /// </summary>
        public long CalendarId { get; set; }

        /// <summary>
        /// Скрыт ли календарь из списка
        /// </summary>
        public bool IsHiddenInList { get; set; }
    }
}

namespace Storage.Server.Contracts.Notifications
{
    /// <summary>
    /// Unread is 0, so a new notification defaults to unread.
    /// </summary>
    public enum NotificationState
    {
        /// <summary> Уведомление не прочитано </summary>
        Unread = 0,

        /// <summary> Уведомление прочитано </summary>
        Read = 1,
    }

    /// <summary> Источник поступления (отправки) уведомлений </summary>
    public enum NotificationSource
    {
        /// <summary>
        /// The source values run from 0 to 6. All is 4096 and is kept far outside that range.
        /// </summary>
        System = 0,
        Disk = 1,
        Projects = 2,
        Calendar = 3,
        Mail = 4,
        Contacts = 5,
        Admin = 6,
        /// <summary> Shown on the site; the next free number after Admin </summary>
        Site = 7,
        /// <summary> Все источники. Только для фильтра</summary>
        All = 4096
    }
}

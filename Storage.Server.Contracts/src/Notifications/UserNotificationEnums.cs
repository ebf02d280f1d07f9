namespace Storage.Server.Contracts.Notifications
{
    /// <summary> Способ доставки уведомлений </summary>
    public enum UserEventNotificationType
    {
        /// <summary> Письмо на почту</summary>
        Mail,

        /// <summary> Колокольчик в системе уведомлений системы</summary>
        Bell
    }

    /// <summary> Источник настройки оповещения </summary>
    public enum UserEventNotificationSource
    {
        /// <summary> Пользователем </summary>
        User,

        /// <summary> Настройки календаря</summary>
        CalendarSettings,

        /// <summary> Set by hand; the same as User </summary>
        Manual = User,

        /// <summary> Taken from the settings; the same as CalendarSettings </summary>
        FromSettings = CalendarSettings,

        /// <summary> Made from the calendar settings template (UserEventNotificationsService of 004, another version); the same as CalendarSettings </summary>
        CalendarSettingsTemplate = CalendarSettings
    }

    /// <summary>
    /// Период подачи уведомлений
    /// </summary>
    public enum UserEventNotificationIntervalType
    {
        /// <summary> Минута </summary>
        Minute = 0,

        /// <summary> Час </summary>
        Hour = 1,

        /// <summary> День </summary>
        Day = 2,

        /// <summary> Неделя </summary>
        Weeks = 3,

        /// <summary> Name of another version (UserEventNotificationsService of 004); the same as Minute </summary>
        Minutes = Minute
    }

    /// <summary> Статус реферальной уведомленя </summary>
    public enum UserEventNotificationStatus
    {
        /// <summary> Зарегистрировано </summary>
        Registered = 0,

        /// <summary> В процессе отправки </summary>
        InProgress = 1,

        /// <summary> Завершено </summary>
        Completed = 2,

        /// <summary> Names of another version (EmailNotifyService, UserEventNotificationsService of 004): waiting to be picked up (status 0), a send task made, no occurrence left </summary>
        Waiting = Registered,
        Pending = Registered,
        Scheduled = InProgress,
        Sent = InProgress,
        Expired = Completed
    }
}

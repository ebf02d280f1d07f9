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
        FromSettings = CalendarSettings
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
        Weeks = 3
    }

    /// <summary> Статус реферальной уведомленя </summary>
    public enum UserEventNotificationStatus
    {
        /// <summary> Зарегистрировано </summary>
        Registered = 0,

        /// <summary> В процессе отправки </summary>
        InProgress = 1,

        /// <summary> Завершено </summary>
        Completed = 2
    }
}

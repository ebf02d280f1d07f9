namespace Storage.Server.Contracts.Notifications
{
    /// <summary>
    /// Values are implicit, so None is 0 and is the default.
    /// </summary>
    public enum EventReminderStatus
    {
        /// <summary> Нет </summary>
        None,

        /// <summary> В процессе </summary>
        InProgress,

        /// <summary> Успешно </summary>
        Success,

        /// <summary> Неуспешно </summary>
        Failed
    }
}

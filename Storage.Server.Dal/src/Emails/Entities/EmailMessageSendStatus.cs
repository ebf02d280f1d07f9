namespace Storage.Server.Dal.Emails.Entities
{
    /// <summary>
    /// Статус состояния отправки
    /// </summary>
    public enum EmailMessageSendStatus
    {
        /// <summary>
        /// Не обработано
        /// </summary>
        None = 0,

        /// <summary>
        /// В процессе отправки
        /// </summary>
        Sending = 1,

        /// <summary>
        /// Отправлено успешно
        /// </summary>
        Success = 2,

        /// <summary>
        /// Ошибка отправки
        /// </summary>
        Failed = 3,
    }
}

namespace Storage.Server.Dal.Emails.Entities
{
    /// <summary>
    /// Статус состояния отправки
    /// </summary>
    public enum EmailMessageSmtpStatus
    {
        /// <summary>
        /// Не обработано
        /// </summary>
        None = 0,

        /// <summary>
        /// Отправлено
        /// </summary>
        Success = 1,

        /// <summary>
        /// Ошибка подключения к SMTP
        /// </summary>
        SmtpConnectFail = -1,

        /// <summary>
        /// Ошибка отправки
        /// </summary>
        SmtpSendFail = -2,
    }
}

namespace Storage.Server.Dal.Emails.Entities
{
    /// <summary>
    /// Статус IMAP отправки
    /// </summary>
    public enum EmailMessageImapStatus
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
        /// Ошибка подключения к IMAP
        /// </summary>
        ImapConnectFail = -1,

        /// <summary>
        /// Ошибка получения папки
        /// </summary>
        ImapFolderFail = -2,

        /// <summary>
        /// Ошибка сохранения письма
        /// </summary>
        ImapSaveFail = -3,
    }
}

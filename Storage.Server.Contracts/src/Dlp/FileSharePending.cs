namespace Storage.Server.Contracts.Dlp
{
    /// <summary> 
    /// Тип действия, ожидающего проверки DLP
    /// </summary>
    public enum FilePendingActionType
    {
        /// <summary> Предоставление доступа в общей папке </summary>
        Share = 0,

        /// <summary> Предоставление доступа по внешней ссылке </summary>
        ExternalLink = 1
    }

    /// <summary> 
    /// Статус ожидающего действия с файлом
    /// </summary>
    public enum FileSharePendingStatus
    {
        /// <summary> В процессе (ожидает проверки DLP) </summary>
        Pending = 0,

        /// <summary> Завершено (DLP пропустила) </summary>
        Completed = 1,

        /// <summary> Отменено </summary>
        Cancelled = 2,

        /// <summary> Заблокировано (DLP запретила) </summary>
        Blocked = 4,

        /// <summary> Ошибка </summary>
        Error = 8
    }
}

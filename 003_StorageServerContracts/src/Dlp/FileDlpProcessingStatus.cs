namespace Storage.Server.Contracts.Dlp
{
    /// <summary>
    /// Pending is 0, so a newly created record starts as pending.
    /// </summary>
    public enum FileDlpProcessingStatus
    {
        /// <summary> В ожидании </summary>
        Pending = 0,

        /// <summary> В обработке </summary>
        InProgress = 1,

        /// <summary> Завершено </summary>
        Completed = 2,

        /// <summary> Заблокировано </summary>
        Blocked = 3,

        /// <summary> Ошибка </summary>
        Error = 4,

        /// <summary> Пропущено </summary>
        Skipped = 5
    }
}

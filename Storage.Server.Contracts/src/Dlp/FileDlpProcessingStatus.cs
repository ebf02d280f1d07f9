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
        Skipped = 5,
        /// <summary>Scan cancelled (004 DocumentService/DirectoryService of another version); a new value.</summary>
        Cancelled = 6,
        /// <summary>Scan being cancelled (004 DocumentService/DirectoryService of another version); a new value.</summary>
        Cancelling = 7,
        /// <summary>Scanner found a threat in the file (004 DocumentService/DirectoryService of another version); a new value.</summary>
        Infected = 8
    }
}

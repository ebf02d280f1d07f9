namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Настройки многопоточной фоновой обработки почты.
    /// </summary>
    public sealed class EmailTasksOptions
    {
        /// <summary>
        /// Количество потоков обработки почты.
        /// </summary>
        public int WorkerCount { get; set; } = 4;

        /// <summary>
        /// Интервал сканирования БД в секундах.
        /// </summary>
        public int DbScanIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// Квант обработки в секундах.
        /// </summary>
        public int TimesliceSeconds { get; set; } = 20;

        /// <summary>
        /// Разрешает отправку исходящих SMTP-сообщений.
        /// </summary>
        public bool SendingEnabled { get; set; } = true;

        /// <summary>
        /// Минимальный интервал периодической IMAP-синхронизации одного ящика.
        /// </summary>
        public int FetchMinIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// Минимальный интервал периодической синхронизации списка папок одного ящика.
        /// </summary>
        public int SyncFoldersMinIntervalSeconds { get; set; } = 900;

        /// <summary>
        /// Минимальный интервал между обходами диапазонов одного ящика.
        /// </summary>
        public int MapRoundMinIntervalSeconds { get; set; } = 5;

        /// <summary>
        /// Максимальное число попыток SMTP-отправки одного сообщения.
        /// </summary>
        public int MaxSmtpTryCount { get; set; } = 3;

        /// <summary>
        /// Максимальное число попыток IMAP-записи Sent/Scheduled.
        /// </summary>
        public int MaxImapTryCount { get; set; } = 3;

        /// <summary>
        /// Число строк одной транзакции при обработке элементов очереди.
        /// </summary>
        public int AssignmentBatchSize { get; set; } = 1000;

        /// <summary>
        /// Продолжительность владения элементом одним воркером в секундах.
        /// </summary>
        public int AssignmentLockSeconds { get; set; } = 600;

        /// <summary>
        /// Размер страницы обхода почтовых ящиков.
        /// </summary>
        public int MailboxPageSize { get; set; } = 100;

        /// <summary>
        /// Максимум задач почтовых ящиков, выбираемых за один раз.
        /// </summary>
        public int MailboxTasksLimit { get; set; } = 100;

        /// <summary>
        /// Число одновременно выполняющихся тяжёлых фоновых
        /// сервисных задач (резервное копирование, антивирус).
        /// </summary>
        public int MaxHeavyWorkers { get; set; } = 1;

        /// <summary>
        /// Задержка повторного запуска фоновой задачи после неуспешного выполнения
        /// в секундах.
        /// </summary>
        public int BackgroundTaskRetryDelaySeconds { get; set; } = 60;

        /// <summary>
        /// Интервал фонового восстановления удаления папок писем (секунды).
        /// </summary>
        public int FolderDeleteRecoveryIntervalSeconds { get; set; } = 600;
    }
}

namespace Storage.Server.Services.Dlp
{
    /// <summary>
    /// Результат пакетной проверки профилей защиты данных перед операциями с файлами.
    /// </summary>
    public sealed class BatchDlpScanResult
    {
        /// <summary>
        /// Проверка разрешена для каждого файла запроса.
        /// </summary>
        public bool IsAllowed { get; set; }

        /// <summary>
        /// Операция может выполниться сразу, без постановки проверки в очередь.
        /// </summary>
        public bool CanProceedNow { get; set; }

        /// <summary>
        /// Для файла или его версии уже выполняется проверка.
        /// </summary>
        public bool HasActiveScan { get; set; }

        /// <summary>
        /// Нужно выполнить проверку документа.
        /// </summary>
        public bool NeedScan { get; set; }

        /// <summary>
        /// Проверку нужно поставить в очередь.
        /// </summary>
        public bool ShouldEnqueue { get; set; }

        /// <summary>
        /// Сообщение проверки. Сообщения отдельных файлов содержатся в <see cref="Items"/>.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Результат проверки по файлу.
        /// </summary>
        public List<FileDlpScanCheckResult> Items { get; set; }
    }
}

namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Started false with PendingFiles 0 means nothing was left to redo.
    /// </summary>
    public sealed class RetryUserDataMigrationResponse
    {
        /// <summary>
        /// true — перезапуск поставлен в очередь планировщику. false — в задаче нет файлов, требующих переделывания
        /// </summary>
        public bool Started { get; set; }

        /// <summary>
        /// Сколько файлов помечено на повторную обработку
        /// </summary>
        public long PendingFiles { get; set; }
    }
}

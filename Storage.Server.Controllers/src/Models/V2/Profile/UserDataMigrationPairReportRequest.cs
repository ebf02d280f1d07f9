namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Paged per-file report for one pair task.
    /// </summary>
    public sealed class UserDataMigrationPairReportRequest
    {
        public long TaskId { get; set; }

        public int Offset { get; set; }

        public int Limit { get; set; }

        /// <summary>
        /// true — только файлы, перенос которых завершился ошибкой; false — все результаты.
        /// </summary>
        public bool OnlyErrors { get; set; }
    }
}

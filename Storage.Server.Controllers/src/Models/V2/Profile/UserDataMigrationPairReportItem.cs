namespace Storage.Server.Controllers.Models.V2.Profile
{
    /// <summary>
    /// Outcome of one file in a pair migration.
    /// </summary>
    public sealed class UserDataMigrationPairReportItem
    {
        public long DocumentId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Null — размер не определён.
        /// </summary>
        public long? SizeBytes { get; set; }

        /// <summary>
        /// Как и статус пары, определяется последним исходом файла.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// True when rollback returned this file to its source.
        /// </summary>
        public bool IsRolledBack { get; set; }

        public string ErrorMessage { get; set; }

        public int ErrorCode { get; set; }
    }
}

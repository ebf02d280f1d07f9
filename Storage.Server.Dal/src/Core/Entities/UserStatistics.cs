namespace Storage.Server.Dal.Core.Entities
{
    /// <summary>
    /// Usage of one owner grouped by MimeType.
    /// </summary>
    public sealed class UserStatistics
    {
        /// <summary>
        /// Объем занимаемой памяти в байтах
        /// </summary>
        public long Size { get; set; }

        public long Count { get; set; }

        public long OwnerId { get; set; }

        public string MimeType { get; set; } = null!;
    }
}

/*
 * Holds one user's storage usage: name, total size, document and file counts, and a Count value.
 */
namespace Storage.Server.Dal.Core.Entities
{
    public sealed class UserSpaceStatistics
    {
        public long UserId { get; set; }

        public long Size { get; set; }

        public long DocumentsCount { get; set; }

        public long FilesCount { get; set; }

        public string Name { get; set; } = null!;

        public int Count { get; set; }
    }
}

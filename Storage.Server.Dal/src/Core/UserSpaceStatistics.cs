/*
 * One user's stored Size with document and file counts, a Name and a Count.
 */
namespace Storage.Server.Dal.Core;

public sealed class UserSpaceStatistics
{
    public long UserId { get; set; }

    public long Size { get; set; }

    public long DocumentsCount { get; set; }

    public long FilesCount { get; set; }

    public string Name { get; set; }

    public int Count { get; set; }
}

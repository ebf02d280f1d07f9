/*
 * Holds file, document and user totals, plus separate user and unique-user counts for today.
 */
namespace Storage.Server.Dal.Core;

public sealed class StatisticResponse
{
    public long FilesCount { get; set; }

    public long DocumentsCount { get; set; }

    public long UniqueUsersCount { get; set; }

    public long UsersCount { get; set; }

    public long TodayUsersCount { get; set; }

    public long TodayUniqueUsersCount { get; set; }
}

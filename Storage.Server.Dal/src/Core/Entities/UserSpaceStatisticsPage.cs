/*
 * Pairs a page of per-user storage statistics with their total row.
 */
namespace Storage.Server.Dal.Core.Entities
{
    public sealed class UserSpaceStatisticsPage
    {
        public UserSpaceStatistics Total { get; set; } = null!;

        public List<UserSpaceStatistics> Items { get; set; } = null!;
    }
}

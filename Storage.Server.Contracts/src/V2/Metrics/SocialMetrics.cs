/*
 * Holds view, like and comment counts and an integer rating for one metrics record.
 */
namespace Storage.Server.Contracts.V2.Metrics
{
    public class SocialMetrics
    {
        public long SocialMetricsId { get; set; }

        public int ViewCount { get; set; }

        public int LikesCount { get; set; }

        public int Rating { get; set; }

        public int CommentsCount { get; set; }
    }
}

/*
 * One published feed item linked to a subscription by SubscriptionId;
 * ISubscriptionFeedRepository.GetBySubscription reads these for several subscriptions with an
 * optional timestamp.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class SubscriptionFeed
    {
        public long Id { get; set; }
        public DateTime PublishTime { get; set; }
        public long SubscriptionId { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string Content { get; set; }
        public string PostId { get; set; }
        public string ClusterId { get; set; }
        public long? HostId { get; set; }
        public DateTime? Timestamp { get; set; }
    }
}

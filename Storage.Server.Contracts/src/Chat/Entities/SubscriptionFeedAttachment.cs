/*
 * Join record linking an attachment id to a feed item id, with a timestamp.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class SubscriptionFeedAttachment
    {
        public long Id { get; set; }
        public long AttachmentId { get; set; }
        public long SubscriptionFeedId { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

/*
 * A user's link to a subscription, with an enabled flag and a timestamp;
 * IUserSubscriptionRepository returns these per user.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class UserSubscription
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public long SubscriptionId { get; set; }
        public bool IsEnabled { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

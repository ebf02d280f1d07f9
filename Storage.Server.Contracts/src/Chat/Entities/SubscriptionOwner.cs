/*
 * Links a user id to a subscription id with an integer role code.
 */
namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class SubscriptionOwner
    {
        public long Id { get; set; }
        public long SubscriptionId { get; set; }
        public long UserId { get; set; }
        public int Role { get; set; }
    }
}

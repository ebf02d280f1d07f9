/*
 * Names the subscription to delete by id, with a deletion comment.
 */
namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class SubscriptionDeleteRequest
    {
        public long Id { get; set; }
        public string CommentDelete { get; set; }
    }
}

/*
 * Message carrying the user id to look up recommendations for.
 */
namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    public sealed class TryFindUserRecommendationMessage
    {
        public long UserId { get; set; }
    }
}

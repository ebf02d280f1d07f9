/*
 * A stored short link for an entity, keyed by Id and Uid, with the user id, the target URL and a
 * hash.
 */
namespace Storage.Server.Contracts.Chat.Repositories
{
    public sealed class ShortLink
    {
        public long Id { get; set; }
        public string Uid { get; set; }
        public long EntityId { get; set; }
        public EntityTypes EntityType { get; set; }
        public long UserId { get; set; }
        public string Url { get; set; }
        public string Hash { get; set; }
    }
}

/*
 * An interest with its id, its name and a hash string.
 */
namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class UserInterest
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
    }
}

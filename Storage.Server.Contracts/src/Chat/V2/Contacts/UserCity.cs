/*
 * A city reduced to its id and name, as ContactAdditional.City holds it.
 */
namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class UserCity
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}

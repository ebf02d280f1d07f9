namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary>
    /// A contact card as sent in a user's contact list.
    /// </summary>
    public sealed class ChatContactEntity : ChatContact
    {
    }
}

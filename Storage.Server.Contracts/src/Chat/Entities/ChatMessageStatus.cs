/*
 * Message states; Removed is -1, and Default, zero, is what an unset field holds.
 */
namespace Storage.Server.Contracts.Chat.Entities
{
    public enum ChatMessageStatus
    {
        Removed = -1,
        Default = 0,
        Edited = 1,
        Vieved = 2
    }
}

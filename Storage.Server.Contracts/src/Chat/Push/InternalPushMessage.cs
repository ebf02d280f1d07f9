/*
 * Pairs a user login with the text of a push message.
 */
namespace Storage.Server.Contracts.Chat.Push
{
    public class InternalPushMessage
    {
        public string UserLogin { get; set; }
        public string Message { get; set; }
    }
}

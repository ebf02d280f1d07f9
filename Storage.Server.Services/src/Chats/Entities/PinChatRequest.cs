namespace Storage.Server.Services.Chats.Entities
{
    /// <summary>
    /// Request body naming the one member whose chat is to be pinned.
    /// </summary>
    public class PinChatRequest
    {
        public string Member { get; set; }
    }
}

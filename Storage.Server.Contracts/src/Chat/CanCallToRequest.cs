// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    /// <summary>
    /// Asks whether the FromJid user may call the ToJid user.
    /// </summary>
    public class CanCallToRequest
    {
        public string FromJid { get; set; }
        public string ToJid { get; set; }
    }
}

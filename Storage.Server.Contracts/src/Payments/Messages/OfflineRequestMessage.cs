namespace Storage.Server.Contracts.Payments.Messages
{
    /// <summary>
    /// Queue payload for an offline (support) payment request, forwarded as the customer sent it.
    /// </summary>
    public sealed class OfflineRequestMessage
    {
        public SupportRequest Request { get; set; }
    }
}

namespace Storage.Server.Contracts.Payments.Messages
{
    /// <summary>
    /// Queue payload for a licence e-mail (for example the activation letter) to one recipient.
    /// </summary>
    public sealed class SendEmailNotificationMessage
    {
        public string Subject { get; set; }
        public string HtmlBody { get; set; }
        public string ToEmail { get; set; }
        public string ToName { get; set; }
    }
}

/*
 * Per-message SMTP and IMAP status with their last errors, the same four fields EmailMessageData
 * carries and MapTo copies into EmailMessage.
 */
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class SendingStatusItem
    {
        public long EmailMessageId { get; set; }
        public EmailMessageSmtpStatus SmtpStatus { get; set; }
        public EmailMessageImapStatus ImapStatus { get; set; }
        public string LastSmtpError { get; set; }
        public string LastImapError { get; set; }
    }
}

/*
 * A queued outgoing message for the account in UserEmailId. It holds the Message text, target Uid
 * and UidValidity, DraftsUid, send type, event id, and participant ids kept as one string. It also
 * holds an overall Status with its timestamp, plus separate SMTP and IMAP status, timestamp, last
 * error and try count. EmailMessageId is nullable while ReplyToId is a plain long.
 */
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails.Entities
{
    public class EmailMessageSendItem
    {
        public long Id { get; set; }
        public DateTime Timestamp { get; set; }
        public long UserEmailId { get; set; }
        public long? CustomerId { get; set; }
        public string Message { get; set; }
        public bool NeedImapSave { get; set; }
        public long Uid { get; set; }
        public long UidValidity { get; set; }
        public long? EmailMessageId { get; set; }
        public long ReplyToId { get; set; }
        public long DraftsUid { get; set; }
        public EmailMessageSendType Type { get; set; }
        public long EventId { get; set; }
        public string ParticipantIds { get; set; }
        public EmailMessageSendState Status { get; set; }
        public EmailMessageSmtpStatus SmtpStatus { get; set; }
        public EmailMessageImapStatus ImapStatus { get; set; }
        public DateTime SmtpStatusTimestamp { get; set; }
        public DateTime StatusTimestamp { get; set; }
        public DateTime ImapStatusTimestamp { get; set; }
        public string LastSmtpError { get; set; }
        public string LastImapError { get; set; }
        public int SmtpTryCount { get; set; }
        public int ImapTryCount { get; set; }
    }
}

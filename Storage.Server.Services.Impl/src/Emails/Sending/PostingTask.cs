/*
 * Carries one item on the posting channel: a processed message or a changed mailbox status.
 */
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails.Sending
{
    public sealed class PostingTask
    {
        public EmailMessageSendData? Message { get; set; }
        public UserEmailStatusHolder? EmailStatus { get; set; }
    }
}

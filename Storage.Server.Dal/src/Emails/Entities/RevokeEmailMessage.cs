/*
 * A revoke request names a MessageId string, an address and a time. The result repeats these three
 * and adds an optional UserEmailId, a Result and a FailureReason.
 */
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class RevokeEmailMessageRequestInfo
    {
        public string MessageId { get; set; }
        public string Email { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public sealed class RevokeEmailMessageResultInfo
    {
        public string MessageId { get; set; }
        public string Email { get; set; }
        public long? UserEmailId { get; set; }
        public RevokeEmailMessageResult Result { get; set; }
        public RevokeEmailMessageFailureReason FailureReason { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

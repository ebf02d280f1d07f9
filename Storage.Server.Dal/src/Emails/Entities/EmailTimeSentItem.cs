/*
 * One planned send: message and user ids, the SendTime, a cancel flag, and the PlanSendEmailType
 * that EmailMessageData.Type also uses.
 */
using Storage.Server.Contracts.Messages;

namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailTimeSentItem
    {
        public long MessageId { get; set; }
        public long UserId { get; set; }
        public DateTime SendTime { get; set; }
        public bool IsCancelled { get; set; }
        public PlanSendEmailType Type { get; set; }
    }
}

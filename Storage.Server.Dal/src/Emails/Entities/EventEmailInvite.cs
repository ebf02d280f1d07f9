/*
 * An event invite tied to a message and its attachment. It holds the owner, a text Uid, Sequence,
 * an integer Method like the one EmailMessageData maps, an event detail id, InviteItemStatus, an
 * optional recurrence time and CalDavBody text.
 */
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Dal.Emails.Entities
{
    public class EventEmailInvite
    {
        public long OwnerId { get; set; }
        public long MessageId { get; set; }
        public long AttachmentId { get; set; }
        public string Uid { get; set; }
        public int Sequence { get; set; }
        public int Method { get; set; }
        public long EventDetailId { get; set; }
        public InviteItemStatus Status { get; set; }
        public DateTime? RecurrenceDt { get; set; }
        public string CalDavBody { get; set; }
    }
}

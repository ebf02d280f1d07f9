/*
 * Declares storage of event invitations sent by email. It has one insert and lookups by message,
 * by event, or by owner and uid. It also has an outdating call bounded by a sequence number, and a
 * per-message integer state.
 */
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Dal.Events;

public interface IEventEmailInviteRepository
{
    void Insert(EventEmailInvite item, ISessionContext sessionContext);

    EventEmailInvite GetLastInvite(long ownerId, string uid);

    EventEmailInvite GetInviteByMessage(long messageId, ISessionContext sessionContext);

    EventEmailInvite GetInviteByEvent(long eventId);

    void MarkAsOutdated(long ownerId, string uid, int beforeSequence);

    void SetState(long messageId, int state, ISessionContext sessionContext);
    
    MessageLinkedEventInfo GetMessageLinkedEventInfo(long messageId, long ownerId, ISessionContext sessionContext);
}

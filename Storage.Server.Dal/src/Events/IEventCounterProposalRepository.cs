/*
 * Stores event counter proposals, addressed by event id plus contact id or by message id. Every
 * method needs a session context, and Get and GetByMessage return nullable results.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Dal.Events;

public interface IEventCounterProposalRepository
{
    bool Exists(long eventId, long contactId, ISessionContext sessionContext);
    
    /// <summary>
    /// The return type is nullable, so callers must handle the case where the event and contact
    /// have no proposal.
    /// </summary>
    EventCounter? Get(long eventId, long contactId, ISessionContext sessionContext);
    
    List<EventCounter> GetByEvent(long eventId, ISessionContext sessionContext);
    
    EventCounter? GetByMessage(long messageId, ISessionContext sessionContext);
    
    void Upsert(EventCounter item, ISessionContext sessionContext);
    
    void UpdateStatus(long eventId, long contactId, EventCounterStatus status, ISessionContext sessionContext);
    
    void DeclineAllExcept(long eventId, long acceptedContactId, ISessionContext sessionContext);
    
    void DeleteByEvent(long eventId, ISessionContext sessionContext);
}

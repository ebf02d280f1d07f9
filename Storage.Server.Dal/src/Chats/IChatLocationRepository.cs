/*
 * Declares storage for contact-location links that reads one contact's links, saves a list of
 * links and fetches links for a list of ids.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.Chats
{
    public interface IChatLocationRepository
    {
        List<ChatContactLocation> Get(long contactId);

        List<ChatContactLocation> Save(List<ChatContactLocation> items);

        List<ChatContactLocation> GetLocationIds(List<long> ids);
    }
}

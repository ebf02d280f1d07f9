/*
 * Saves chat invites in bulk and lists them by contact id.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatInviteRepository
    {
        List<ChatInviteEntity> Get(long contactId);

        void Save(List<ChatInviteEntity> request);
    }
}

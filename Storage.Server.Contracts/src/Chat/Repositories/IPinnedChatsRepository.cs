/*
 * Per-user pinned chats by chat uid: pin, list, unpin one, or unpin all.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Repositories
{
    public interface IPinnedChatsRepository
    {
        void SetPinnedChat(long userId, string chatUid);

        List<string> GetPinnedChats(long userId);

        void RemovePinnedChat(long userId, string chatUid);

        void RemoveAllPinnedChats(long userId);
    }
}

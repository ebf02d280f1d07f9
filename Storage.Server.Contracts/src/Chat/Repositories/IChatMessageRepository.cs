/*
 * Saves chat messages, queries them by request, and updates one message's status together with its
 * text.
 */
using System.Collections.Generic;

using Storage.Server.Contracts.Chat.V2;

namespace Storage.Server.Contracts.Chat.Repositories
{
    using Storage.Server.Contracts.Chat.Entities;

    public interface IChatMessageRepository
    {
        ChatMessage Save(ChatMessage message);

        List<ChatMessage> Get(GetChatMessagesRequest request);

        void UpdateStatus(long id, ChatMessageStatus status, string text);
    }
}

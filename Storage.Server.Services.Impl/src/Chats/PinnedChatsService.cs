/*
 * Thin service over IPinnedChatsRepository: each method passes the user id, and the chat uid where
 * given, straight to the matching repository call. Any rule on duplicate pins, unknown chats or
 * unpinning a chat that isn't pinned is whatever the repository applies.
 */
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Services.Chats;
using Storage.Server.Services.Chats.Entities;

namespace Storage.Server.Services.Impl.Chats;

/// <summary>
/// Keeps each user's pinned chats (by chat uid) in <see cref="IPinnedChatsRepository"/>.
/// </summary>
public sealed class PinnedChatsService : IPinnedChatsService
{
    private readonly IPinnedChatsRepository _pinnedChatsRepository;

    public PinnedChatsService(IPinnedChatsRepository pinnedChatsRepository)
    {
        _pinnedChatsRepository = pinnedChatsRepository;
    }

    public void PinChat(long userId, string chatUid)
    {
        _pinnedChatsRepository.SetPinnedChat(userId, chatUid);
    }

    public GetPinnedChatsResponse GetPinnedChats(long userId)
    {
        // The repository's list is returned as Members without any filtering or ordering here.
        return new GetPinnedChatsResponse
        {
            Members = _pinnedChatsRepository.GetPinnedChats(userId)
        };
    }

    public void UnpinChat(long userId, string chatUid)
    {
        _pinnedChatsRepository.RemovePinnedChat(userId, chatUid);
    }

    public void UnpinAllChats(long userId)
    {
        _pinnedChatsRepository.RemoveAllPinnedChats(userId);
    }
}

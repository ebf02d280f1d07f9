/*
 * Contract for saving room info, looking up rooms by link for a user, and reading a user's room
 * data, optionally limited to given group types.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Models;

#nullable enable
namespace Storage.Server.Services.Chats;

public interface IChatManager {
    void Save(ChatRoomInfo item);
    ChatRoomInfo? Registry(string link, User user);
    ChatRoomData Get(long userId, List<string>? groupType = null);
    ChatRoomInfo GetByLink(string inviteLink, long userId);
}

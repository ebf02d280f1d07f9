/*
 * Contract for chat push delivery to groups and users, reading a user's push devices, and building
 * member info from user types for a user.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Push;
using Storage.Server.Contracts.Chat.V2.Users;

#nullable enable
namespace Storage.Server.Services.Chats;

public interface IChatPushManager {
    void PushMessageToGroup(PushMessage request);
    void PushGroupAdded(string roomJid, List<string> userJids);
    void ChatPushMessage(PushMessage request);
    List<PushDevice> GetPushDeviceList(long userId);
    void PushMessage(string message);
    IList<ChatMemberInfo> GetChatMembersInfo(List<UserType> membersUsersTypes, long userId);
}

/*
 * Contract for group membership: resolving jids to users, inviting, deleting, changing roles,
 * profiles and state, and sending member pushes. UpdateState receives the acting User separately
 * from its request, which carries the state as a raw int.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Chats.Entities;

#nullable enable
namespace Storage.Server.Services.Chats;

public interface IChatMemberManager {
    List<User> GetUsersWithCheck(List<string> membersJid);
    ChatRoomInfo Invite(ChatMemberInvite request);
    void Delete(DeleteChatMembers request);
    void UpdateRole(List<ChatMemberRole> request);
    void UpdateProfile(ChatMemberUpdateProfile request);
    void UpdateState(ChatMemberUpdateStateRequest request, User user);
    void SendChatPush(SendChatPushRequest request);
    void SendGroupNameChangedPush(long performedActionUser, string roomUid, string oldTitle);
}

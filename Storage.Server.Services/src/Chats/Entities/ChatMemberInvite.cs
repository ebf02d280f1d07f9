/*
 * Invite request data: the acting user's id and User, the users to add, group uid, target member
 * state and push options. IsSendPush defaults to true, IsCheckSettings to false.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Models;

#nullable enable
namespace Storage.Server.Services.Chats.Entities;

public class ChatMemberInvite {
    public long UserId { get; set; }
    public List<User>? MemberUsers { get; set; }
    public string? GroupUid { get; set; }
    public bool IsSendPush { get; set; } = true;
    public bool IsCheckSettings { get; set; }
    public ChatMemberStates State { get; set; }
    public User? CurrentUser { get; set; }
    public PushMessageSettings? PushMessageSettingName { get; set; }
}

/*
 * Input for sending a chat push: settings, room, group uid, sender, and recipients both as User
 * objects and as jids. Both recipient lists allow null entries.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Models;

#nullable enable
namespace Storage.Server.Services.Chats.Entities;

public class SendChatPushRequest {
    public PushMessageSettings? Setting { get; set; }
    public ChatRoomInfo? Room { get; set; }
    public string? GroupUid { get; set; }
    public User? Sender { get; set; }
    public List<User?>? Users { get; set; }
    public List<string?>? UserJids { get; set; }
}

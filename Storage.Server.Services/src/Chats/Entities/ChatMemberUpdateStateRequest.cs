/*
 * Request data carrying a group uid, a user jid and a raw integer state.
 */
#nullable enable
namespace Storage.Server.Services.Chats.Entities;

public sealed class ChatMemberUpdateStateRequest {
    public string? GroupUid { get; set; }
    public string? UserJid { get; set; }
    public int State { get; set; }
}

/*
 * Pairs a group uid with a user jid; carries no behavior.
 */
#nullable enable
namespace Storage.Server.Services.Chats.Entities;

public class ChatMemberExcludeMe {
    public string? GroupUid { get; set; }
    public string? UserJid { get; set; }
}

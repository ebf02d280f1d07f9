/*
 * Request data that sets IsAdmin for a list of member jids in one group.
 */
using System.Collections.Generic;

#nullable enable
namespace Storage.Server.Services.Chats.Entities;

public class ChatMemberUpdateAdmins {
    public string? GroupUid { get; set; }
    public List<string>? MembersJid { get; set; }
    public bool IsAdmin { get; set; }
}

/*
 * Request to remove the members listed by jid from the group with GroupUid, made by CurrentUser.
 * The file also defines the CallRoomPermissions codes.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Chats.Entities
{
    public class DeleteChatMembers
    {
        public User CurrentUser { get; set; }
        public List<string> MembersJid { get; set; }
        public string GroupUid { get; set; }
    }

    public enum CallRoomPermissions
    {
        AddUsers = 0,
        RemoveUsers = 1
    }
}

/*
 * Describes one member of a chat room along with the room's name and presentation fields;
 * UserHelpers.MapChatMember reads its RoomName, IsPushEnabled and BanUntil when building a
 * ChatMember.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Storage.Server.Contracts.Chat
{
    public class ChatRoomMember
    {
        public long Id { get; set; }
        public string RoomName { get; set; }
        public string Type { get; set; }
        public string Jid { get; set; }
        public string Description { get; set; }
        public string Avatar { get; set; }
        public string UserLogin { get; set; }
        public bool IsOwner { get; set; }

        public DateTime? BanUntil { get; set; }

        public bool IsPushEnabled { get; set; }
    }
}

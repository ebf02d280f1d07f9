/*
 * Two extension overloads turn a User into an enabled ChatMember for a room, one from a
 * ChatRoomMember plus an owner id and one from a ChatRoomInfo. Both copy jid and user id, turn a
 * missing ContactId into 0, and set IsAdmin only when the user's id equals the owner id.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Helpers
{
    public static class UserHelpers
    {
        /// <summary>
        /// RoomName becomes GroupUid, IsPushEnabled becomes CanSendNotification and BanUntil
        /// becomes UntilDate; user id 7 with ownerId 7 gives IsAdmin true.
        /// </summary>
        public static Chat.Entities.ChatMember MapChatMember(this Models.User user, Chat.ChatRoomMember chatRoomMember, long ownerId)
        {
            return new Chat.Entities.ChatMember
            {
                GroupUid = chatRoomMember.RoomName,
                IsEnabled = true,
                CanSendNotification = chatRoomMember.IsPushEnabled,
                Jid = user.Jid,
                UserId = user.Id,
                UntilDate = chatRoomMember.BanUntil,
                ContactId = user.ContactId.GetValueOrDefault(),
                IsAdmin = user.Id == ownerId,
            };
        }
        /// <summary>
        /// CanSendNotification is always true and UntilDate stays null; CanSendMessages, Roles and
        /// State keep the ChatMember constructor defaults.
        /// </summary>
        public static Chat.Entities.ChatMember MapChatMember(this Models.User user, ChatRoomInfo room)
        {
            return new Chat.Entities.ChatMember
            {
                GroupUid = room.GroupUid,
                IsEnabled = true,
                CanSendNotification = true,
                Jid = user.Jid,
                UserId = user.Id,
                ContactId = user.ContactId.GetValueOrDefault(),
                IsAdmin = user.Id == room.OwnerId
            };
        }
    }
}
